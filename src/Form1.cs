/*
 * Runs a serial-port file-receiving server window that answers an OBEX-style push from a client.
 * Clicking Listen opens the chosen port through a new ServerSerial. After that, each DataReceived
 * event on the port's worker thread either waits for a connect packet and replies with success,
 * or, once transfering is true, reads one packet and replies with continue, success or disconnect.
 * Every status line and raw packet is marshalled to the UI thread with Invoke. There, LabelMes
 * appends it to a text log and updates the progress bar, and LogByte appends the raw bytes to a
 * byte log and a hex view. The transfering and disconnected flags and the serverSerial instance
 * are shared between the event thread and the button handlers.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace FileTranServer
{
    /// <summary>
    /// Only this class touches the UI controls; ServerSerial just builds and parses packets and
    /// writes the received file.
    /// </summary>
    public class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

                /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // serialPort2 was constructed with the components container, so disposing the
            // container also disposes the port; the log FileStreams are not in the container.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.disconnect = new System.Windows.Forms.Button();
            this.lblMessage = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.listen = new System.Windows.Forms.Button();
            this.com = new System.Windows.Forms.Label();
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.serialPort2 = new System.IO.Ports.SerialPort(this.components);
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.monitor = new System.Windows.Forms.TextBox();
            this.clear = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // disconnect
            // 
            this.disconnect.Location = new System.Drawing.Point(32, 177);
            this.disconnect.Name = "disconnect";
            this.disconnect.Size = new System.Drawing.Size(75, 23);
            this.disconnect.TabIndex = 29;
            this.disconnect.Text = "Disconnect";
            this.disconnect.UseVisualStyleBackColor = true;
            this.disconnect.Click += new System.EventHandler(this.disconnect_Click);
            // 
            // lblMessage
            // 
            this.lblMessage.AutoSize = true;
            this.lblMessage.Location = new System.Drawing.Point(36, 305);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(50, 13);
            this.lblMessage.TabIndex = 27;
            this.lblMessage.Text = "Message";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(139, 239);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(0, 13);
            this.label5.TabIndex = 24;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(32, 263);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(100, 23);
            this.progressBar1.TabIndex = 22;
            // 
            // listen
            // 
            this.listen.Location = new System.Drawing.Point(35, 137);
            this.listen.Name = "listen";
            this.listen.Size = new System.Drawing.Size(75, 23);
            this.listen.TabIndex = 21;
            this.listen.Text = "Listen";
            this.listen.UseVisualStyleBackColor = true;
            this.listen.Click += new System.EventHandler(this.listen_Click);
            // 
            // com
            // 
            this.com.AutoSize = true;
            this.com.Location = new System.Drawing.Point(32, 21);
            this.com.Name = "com";
            this.com.Size = new System.Drawing.Size(98, 13);
            this.com.TabIndex = 20;
            this.com.Text = "Select a comm port";
            // 
            // listBox1
            // 
            this.listBox1.FormattingEnabled = true;
            this.listBox1.Location = new System.Drawing.Point(32, 37);
            this.listBox1.Name = "listBox1";
            this.listBox1.Size = new System.Drawing.Size(120, 95);
            this.listBox1.TabIndex = 19;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(29, 247);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(56, 13);
            this.label4.TabIndex = 18;
            this.label4.Text = "Received:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(29, 225);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(38, 13);
            this.label3.TabIndex = 17;
            this.label3.Text = "Name:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(32, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 13);
            this.label1.TabIndex = 16;
            this.label1.Text = "Not listening";
            // 
            // serialPort2
            // 
            this.serialPort2.DtrEnable = true;
            this.serialPort2.RtsEnable = true;
            this.serialPort2.WriteTimeout = 1000;
            this.serialPort2.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPort2_DataReceived);
            // 
            // monitor
            // 
            this.monitor.Location = new System.Drawing.Point(174, 8);
            this.monitor.Multiline = true;
            this.monitor.Name = "monitor";
            this.monitor.ReadOnly = true;
            this.monitor.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.monitor.Size = new System.Drawing.Size(284, 273);
            this.monitor.TabIndex = 30;
            // 
            // clear
            // 
            this.clear.Location = new System.Drawing.Point(394, 278);
            this.clear.Name = "clear";
            this.clear.Size = new System.Drawing.Size(64, 23);
            this.clear.TabIndex = 31;
            this.clear.Text = "Clear";
            this.clear.UseVisualStyleBackColor = true;
            this.clear.Click += new System.EventHandler(this.clear_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(13, 333);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(219, 13);
            this.label2.TabIndex = 32;
            this.label2.Text = "Select a port (server service) and click Listen";
            //
            // Form1
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(488, 355);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.clear);
            this.Controls.Add(this.monitor);
            this.Controls.Add(this.disconnect);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.listen);
            this.Controls.Add(this.com);
            this.Controls.Add(this.listBox1);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label1);
            this.Name = "Form1";
            this.Text = "File Transfer Serial Server";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button disconnect;
        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button listen;
        private System.Windows.Forms.Label com;
        private System.Windows.Forms.ListBox listBox1;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label1;
        private System.IO.Ports.SerialPort serialPort2;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.TextBox monitor;
        private System.Windows.Forms.Button clear;
        private System.Windows.Forms.Label label2;

        private string newLine = Environment.NewLine;
        private System.IO.FileStream fLogByte = null;
        private string logByteFileName = @"C:\mybytelog.txt";
        private string logName = @"C:\mojlog.txt";
        /// <summary>
        /// Null until Listen opens a port, and set back to null whenever opening or reopening the
        /// port fails.
        /// </summary>
        private ServerSerial serverSerial = null;
        /// <summary>
        /// False while waiting for a connect packet, true after the connect response is written,
        /// and false again after either side disconnects.
        /// </summary>
        private bool transfering= false;
        /// <summary>
        /// Stops the Disconnect button from sending a second disconnect packet; a new successful
        /// connect resets it.
        /// </summary>
        private bool disconnected = false;
        
        private System.IO.FileStream flog = null;
         byte[] buffer1;
        public Form1()
        {
            InitializeComponent();
            buffer1 = new byte[1024];
            
        }

        /// <summary>
        /// Opening the text log with OpenOrCreate overwrites an existing file from its start
        /// without truncating it.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            string[] portNames = System.IO.Ports.SerialPort.GetPortNames();
            foreach (string port in portNames)
            {
                listBox1.Items.Add(port);
            }
            flog = new System.IO.FileStream(logName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
        }

         private void listen_Click(object sender, EventArgs e)
        {
            
            if (listBox1.SelectedIndex < 0)
            {
                MessageBox.Show("Select comm port!");
                return;
            }
            // PortName cannot be changed while the port is open, so any earlier session's port is
            // closed first.
            if(serialPort2.IsOpen)
                serialPort2.Close();
            serialPort2.PortName = listBox1.SelectedItem.ToString().Trim();
            // A fresh instance drops any file name, stream position or open file left from a
            // previous session.
            serverSerial = new ServerSerial();
            bool opened = serverSerial.OpenSerialPort(serialPort2);
            if (!opened)
            {
                string err = serverSerial.ErrorMes();
                serverSerial = null;
                MessageBox.Show("Cann't open serial port." + err);
                return;
            }
            com.Text = serialPort2.PortName;
            label1.Text = "Listening...";
            
        }

        /// <summary>
        /// This handler runs on a SerialPort worker thread, which is why every UI update goes
        /// through Invoke. Both blocks can run in one event: once the connect reply succeeds,
        /// transfering turns true, and the second block immediately blocks waiting for the first
        /// put packet.
        /// </summary>
        private void   serialPort2_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
              
              Byte[] bufferResponse;
              string name;
              if(!transfering)
              {
                 
                bool connectReceived = serverSerial.ReceiveToConnect(serialPort2);
                if (!connectReceived)   //when we close serial poort on other side,when disconnecting, server receives some data and enters this function
                    return;  //so return
                LabelWriteByte pp5 = new LabelWriteByte(this.LogByte);
                 this.Invoke(pp5, new object[] { serverSerial.conn, serverSerial.connLength });
                LabelWrite pp2 = new LabelWrite(this.LabelMes);
                    this.Invoke(pp2, new object[] { ">>Connected. Server received packet 80 and response A0 - success. Transfering=true "});
            
               
                try
                { 
                    // SuccessConnectPacket sets connLength to 7, so writing connLength bytes sends
                    // the whole reply.
                    bufferResponse = serverSerial.SuccessConnectPacket();
                    serialPort2.Write(bufferResponse, 0, serverSerial.connLength);
               
                    transfering = true;
                    disconnected = false;
                    //delegat, da cita sa boja forma.
                    LabelWrite pp = new LabelWrite(this.LabelMes);
                    this.Invoke(pp, new object[] { "<<Respond to connect packet 80. Response A0 - success. Transfering=true " + bufferResponse.Length});
                    LabelWriteByte pp4 = new LabelWriteByte(this.LogByte);
                    this.Invoke(pp4, new object[] { bufferResponse,serverSerial.connLength});

                }
                catch (Exception ex)
                {
                    // If the write fails, transfering stays false and the next event waits for a
                    // connect packet again.
                    MessageBox.Show("Can not write to comm port." + ex.Message); 
                }  
                 
              }
              if (transfering)
              {
                  bufferResponse = null;
                  // Blocks until at least three bytes arrive. The result is one of four type
                  // strings or an empty string for an unknown opcode, which matches no branch
                  // below and gets no reply.
                  name = serverSerial.ReceiveIdentifyType(serialPort2);
                  LabelWriteByte pp5 = new LabelWriteByte(this.LogByte);
                  // conn is the full 1024-byte receive buffer, so connLength limits logging to the
                  // bytes actually read.
                  this.Invoke(pp5, new object[] { serverSerial.conn, serverSerial.connLength });
                  if ( name == "obex_disconn")  
                  {
                      LabelWrite pp2 = new LabelWrite(this.LabelMes);
                      this.Invoke(pp2, new object[] { ">> packet 81 to disconnect. Send success A0"});
                      bufferResponse = serverSerial.SuccessPacket();
                      serialPort2.Write(bufferResponse, 0, serverSerial.connLength);
                      LabelWriteByte pp4 = new LabelWriteByte(this.LogByte);
                      this.Invoke(pp4, new object[] { bufferResponse, serverSerial.connLength});
                      // Closes both logs and reopens the port, ready for the next client session.
                      DisconnectService();
                  }
                  if (name == "obex_put")
                  {
                      LabelWrite pp2 = new LabelWrite(this.LabelMes);
                      this.Invoke(pp2, new object[] { ">> packet put 02. Send continue 90. Server bytes readed:" + serverSerial.connLength.ToString() + " buffer contents: " + System.Text.Encoding.ASCII.GetString(serverSerial.conn, 0, serverSerial.connLength) });
                   
                      // ContinuePacket leaves conn and connLength unchanged, so the write and log
                      // below use the array's own length of 3.
                      bufferResponse = serverSerial.ContinuePacket();
                      
                      LabelWrite pp = new LabelWrite(this.LabelMes);
                      this.Invoke(pp, new object[] { "<<Server end read packet. Send continue."});
                      serialPort2.Write(bufferResponse,0, bufferResponse.Length);
                      LabelWriteByte pp4 = new LabelWriteByte(this.LogByte);
                      this.Invoke(pp4, new object[] { bufferResponse, bufferResponse.Length});
                  }
                  if (name == "obex_put_final_bit")
                  {
                      LabelWrite pp2 = new LabelWrite(this.LabelMes);
                      this.Invoke(pp2, new object[] { "<< packet put 82-final bit. Send success A0." + "  Server bytes readed:" + serverSerial.connLength.ToString() + " buffer contents: " + System.Text.Encoding.ASCII.GetString(serverSerial.conn, 0, serverSerial.connLength) });
                   
                      bufferResponse = serverSerial.SuccessPacket();
                      
                      LabelWrite pp = new LabelWrite(this.LabelMes);
                      this.Invoke(pp, new object[] { "<<Server end read packet and file. Send success."});
                      serialPort2.Write(bufferResponse, 0, bufferResponse.Length);
                      LabelWriteByte pp4 = new LabelWriteByte(this.LogByte);
                      this.Invoke(pp4, new object[] { bufferResponse, bufferResponse.Length});
                  }
                  if (name == "error")
                  {
                      // DisconnectPacket also closes the partial output file and clears the stored
                      // name, so a later put starts a new file; transfering stays true.
                      bufferResponse = serverSerial.DisconnectPacket();
                      serialPort2.Write(bufferResponse, 0, bufferResponse.Length);
                      LabelWrite pp2 = new LabelWrite(this.LabelMes);
                      this.Invoke(pp2, new object[] { serverSerial.ErrorMes() + " Error in name. Send disconnect packet." });
                      LabelWriteByte pp4 = new LabelWriteByte(this.LogByte);
                      this.Invoke(pp4, new object[] { bufferResponse, bufferResponse.Length});
                  }

              }
        }

        public delegate void SetFileCallBack(byte[] bb,int xx);
        public delegate void LabelWrite(string bb);
        /// <summary>
        /// LabelWrite and LabelWriteByte match LabelMes and LogByte so they can be passed to
        /// Invoke.
        /// </summary>
        public delegate void LabelWriteByte(byte[] bb, int length);
         private void LabelMes(string ltext)
        {
            lblMessage.Text = ltext;
           
            // DisconnectService closes and nulls flog, so the next session reopens it here.
            if (flog == null)
               flog = new System.IO.FileStream(logName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
            byte[] buffer1 = new ASCIIEncoding().GetBytes(ltext+newLine);
            
             flog.Write(buffer1, 0, buffer1.Length);
             int fileRead = serverSerial.fileLenToRead;
             int reading = 0;
             // For example, 512 bytes written of a declared 2048 gives 25; with no length header
             // seen yet, the bar goes to 0.
             if (fileRead > 0)  reading = serverSerial.streamRead * 100 / fileRead;
             progressBar1.Value = reading;
        }
        private void LogByte(byte[] bWrite, int byteLen)
        {            
            // FileMode.Create truncates, so each session after DisconnectService starts a fresh
            // byte log.
            if (fLogByte == null)
                fLogByte = new System.IO.FileStream(logByteFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);

            fLogByte.Write(bWrite, 0, byteLen);                
            string u = newLine+newLine;
            // Each byte becomes two uppercase hex digits, and the chunk is flushed to the monitor
            // once it passes 80 characters. With a two-character NewLine, the first chunk starts
            // at 4 characters and flushes after 39 bytes (82); later chunks start at 2 and flush
            // after 40.
            for (int i = 0; i < byteLen; i++)
            {
                u += String.Format("{0:X2}", bWrite[i]);
                if (u.Length > 80)
                {
                    monitor.Text += u;
                    u = newLine;
                }
            }
            if(u.Length>0)
            {
                monitor.Text += u;
            }
            
        }

          private void disconnect_Click(object sender, EventArgs e)
        {
            // Runs on the UI thread, so Invoke below runs LabelMes at once. The port stays open,
            // and the flags only change when the packet is actually written.
            if (serialPort2.IsOpen && !disconnected)
            {
                byte[] bufferRespons = serverSerial.DisconnectPacket();
                serialPort2.Write(bufferRespons, 0, bufferRespons.Length);
                LabelWrite pp = new LabelWrite(this.LabelMes);
                this.Invoke(pp, new object[] { "<<Disconnected.  Send packet 81 and receive confirm A0." });
                disconnected = true;                                          //provera da se ne desi da se 2 puta salje paket za diskonekciju?
                transfering = false;
            }
        }

        /// <summary>
        /// Called on the serial event thread after a client disconnect has been acknowledged with a
        /// success packet.
        /// </summary>
        private void DisconnectService()
        {
            LabelWrite p = new LabelWrite(this.LabelMes);
            this.Invoke(p, new object[] {"<< Confirm disconect packet 81. Disconnected."});

            byte[] bufferRespons = serverSerial.DisconnectPacket();
            serialPort2.Write(bufferRespons, 0, bufferRespons.Length);
            LabelWrite pp = new LabelWrite(this.LabelMes);
            this.Invoke(pp, new object[] { ">>Disconnected.  Send packet 81. Send confirm A0.File transfer sucessfull."});
            LabelWriteByte pp4 = new LabelWriteByte(this.LogByte);
            this.Invoke(pp4, new object[] { bufferRespons, bufferRespons.Length});
            transfering = false;
            // Both logs are non-null here because LogByte and LabelMes were already invoked
            // earlier in this same event.
            fLogByte.Close();
            fLogByte = null;
            flog.Close();
            flog = null;

            // Closing and reopening resets the port's buffers for the next session; OpenSerialPort
            // sets ReadBufferSize, which has to happen while the port is closed.
            if (serialPort2.IsOpen)
                serialPort2.Close();
            bool opened = serverSerial.OpenSerialPort(serialPort2);
            if (!opened)
            {
                string err = serverSerial.ErrorMes();
                serverSerial = null;
                MessageBox.Show("Cann't open serial port." + err);
            }
            else
            {
                if (serverSerial.file != null)
                    serverSerial.file.Close();
            }

        }

        private void clear_Click(object sender, EventArgs e)
        {
            monitor.Text = "";
        }

    }
}
