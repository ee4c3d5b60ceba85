/*
 * Handles the server side of an OBEX-style exchange over a serial port. It builds reply packets,
 * each an opcode followed by a two-byte length, and parses the client's connect, put and
 * disconnect packets. ReceiveIdentifyType reads one packet and classifies it by its first byte.
 * Put packets go to unpackMes, which walks the headers: a length header sets the expected file
 * size, a name header opens or checks the output file through NameInPacket and SetFile, and a body
 * header passes to BodyInPacket, which writes the data and keeps reading the port until the
 * packet's length is used up. file, fileName, streamRead and fileLenToRead carry over between
 * packets until DisconnectPacket resets them, and conn/connLength hold the last packet built or
 * read.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace FileTranServer
{
   class ServerSerial
    {
        /// <summary>
        /// Opened on the first name header of a session and closed by DisconnectPacket.
        /// </summary>
        public System.IO.FileStream file;
        byte obex_conn = 0x80, obex_disconn = 0x81, obex_put = 0X02,obex_put_final_bit=0X82,
          obex_ok=0xA0,obex_continue=0x90,obex_body=0x48,obex_end_body=0x49, obex_version = 0x10,  obex_length=0xC3,obex_conn_flags=0x00, obex_name = 0x01;   //name nas identifikuje o kakvom tipu poruke se radi
        int _chunkReadFile = 0;
        int _streamRead = 0;
        string error = null;
        int buffersize = 1024, bytesReadTotal = 0;
        /// <summary>
        /// Sent as the two-byte maximum packet size in the connect response.
        /// </summary>
        Int16 mPacketSize = 1024;   //velicina prihvatnog buffera servera. Smesta se u connect respons poruku.
        public string Mes() 
        {
            return "This is a test.";
        }
        #region properties
        public int streamRead
        {
            get { return _streamRead; }
            set { _streamRead = value; }
        }
        public int fileLenToRead
        {
            get { return _fileLenToRead; }
            set { _fileLenToRead = value; }
        }
        public int chunkReadFile
        {
            get { return _chunkReadFile; }
            set { _chunkReadFile = value; }
        }
        /// <summary>
        /// The size of each receive buffer and the most bytes asked for in each Read.
        /// </summary>
        int packetSize = 1024;
        public int numToReadF
        {
            get { return _numToReadF; }
            set { _numToReadF = value; }
        }
       
        int _numToReadF = 0;
        private int _fileLenToRead = 0;
        string _fileName = null;
 
        public string fileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }
        byte[] _conn = null;

        public byte[] conn
        {
            get { return _conn; }
            set { _conn = value; }
        }
        int _connLength = 0;

        public int connLength
        {
            get { return _connLength; }
            set { _connLength = value; }
        } 
        #endregion

        /// <summary>
        /// ReadBufferSize is set before Open because it cannot be changed on an open port; any
        /// failure message is kept for ErrorMes.
        /// </summary>
        public bool OpenSerialPort(System.IO.Ports.SerialPort serialPort2)
        {
            try
            {
                serialPort2.ReadBufferSize = buffersize;
                serialPort2.Open();
                return true;
            }
            catch (Exception exe)
            {
                error = exe.Message;
                return false;
            }
        }

        /// <summary>
        /// Seven bytes: success opcode, total length 7, version, flags, and mPacketSize.
        /// BitConverter writes the two-byte fields in the machine's byte order, so on little-endian
        /// hardware 7 becomes 07 00 and 1024 becomes 00 04.
        /// </summary>
        public byte[] SuccessConnectPacket()
        {
            MemoryStream memstrm = new MemoryStream();
            byte[] buffer2;
            buffer2 = new byte[1]; buffer2[0] = obex_ok; //  maska
            memstrm.Write(buffer2, 0, 1);
            buffer2 = BitConverter.GetBytes((Int16)7);  // duzina
            memstrm.Write(buffer2, 0, 2);
            buffer2 = new byte[1]; buffer2[0] = obex_version; 
            memstrm.Write(buffer2, 0, 1);
            buffer2 = new byte[1]; buffer2[0] = obex_conn_flags;    //conn_flags
            memstrm.Write(buffer2, 0, 1);
            buffer2 = BitConverter.GetBytes(mPacketSize);   // velicina client buffera
            memstrm.Write(buffer2, 0, 2);
            memstrm.Position = 0;
            
            _connLength = 7;
            _conn = memstrm.ToArray();
            return memstrm.ToArray();
        }
        /// <summary>
        /// Three bytes: success opcode and a length of 3. It sets conn/connLength so the caller can
        /// write and log by connLength.
        /// </summary>
        public byte[] SuccessPacket()
        {
            MemoryStream memstrm = new MemoryStream();
            byte[] buffer2;
            buffer2 = new byte[1]; buffer2[0] = obex_ok;    //masl
            memstrm.Write(buffer2, 0, 1);
            buffer2 = BitConverter.GetBytes((Int16)3);
            memstrm.Write(buffer2, 0, 2);
            memstrm.Position = 0;
         
            _connLength = 3;
            _conn = memstrm.ToArray();
            return memstrm.ToArray();
        }
        /// <summary>
        /// Same three-byte layout with the continue opcode, but it leaves conn and connLength
        /// untouched.
        /// </summary>
        public byte[] ContinuePacket()
        {
            MemoryStream memstrm = new MemoryStream();
            byte[] buffer2;
            buffer2 = new byte[1]; buffer2[0] = obex_continue;//masl
            memstrm.Write(buffer2, 0, 1);
            buffer2 = BitConverter.GetBytes((Int16)3);
            memstrm.Write(buffer2, 0, 2);
            memstrm.Position = 0;

            return memstrm.ToArray();
        }

        /// <summary>
        /// Besides building the three-byte disconnect packet, it closes the output file, clears
        /// fileName so the next name header opens a new file, and zeroes streamRead so progress
        /// restarts.
        /// </summary>
        public byte[] DisconnectPacket()
        {
            MemoryStream memstrm = new MemoryStream();
            byte[] buffer2;
            buffer2 = new byte[1]; buffer2[0] = obex_disconn;    //opsluzi i klijent da moze prvi da se ugasi, pa saljemo paket sa discon-om serveru
            memstrm.Write(buffer2, 0, 1);
            buffer2 = BitConverter.GetBytes((Int16)3);
            memstrm.Write(buffer2, 0, 2);
            memstrm.Position = 0;
            if (file != null) { file.Close(); file.Dispose(); } 
            file = null;
            fileName = null;
            _streamRead = 0;
            return memstrm.ToArray();
        }
        
        /// <summary>
        /// Polls every 10 ms with no timeout until at least 7 bytes are buffered, then makes a
        /// single Read of whatever is available, up to 1024 bytes.
        /// </summary>
        public bool ReceiveToConnect(System.IO.Ports.SerialPort serialPort1)
        {
             System.IO.Stream baseStream = serialPort1.BaseStream;
            while (serialPort1.BytesToRead < 7)
            { Thread.Sleep(10); }
            byte[] streamData = new byte[packetSize];
            int numberOfReadBytes = baseStream.Read(streamData, 0, packetSize);
            _connLength = numberOfReadBytes;
            _conn = streamData;
            if (streamData[0] == obex_conn)   //80 protocol connect
            {
                return true;
            }
            else return false;
        }
 
       /// <summary>
       /// Waits for at least three bytes, the opcode plus length, then sleeps another 10 ms so more
       /// of the packet can arrive before the single Read.
       /// </summary>
       public string ReceiveIdentifyType(System.IO.Ports.SerialPort serialPort2)
       {
           while (serialPort2.BytesToRead < 3)
           { Thread.Sleep(10); }
           byte[] streamData = new byte[packetSize];
           System.IO.Stream baseStream = serialPort2.BaseStream;
            Thread.Sleep(10);
           int numberOfReadBytes = baseStream.Read(streamData, 0, streamData.Length);
               
           _conn = streamData;
           _connLength = numberOfReadBytes;
            
           if (streamData[0] == obex_disconn)
           {
               return "obex_disconn";
           }
           if (streamData[0] == obex_put)
           {
              bool recog = unpackMes(numberOfReadBytes, streamData, baseStream, serialPort2);
              if(!recog)
                   return "error";
                       return "obex_put";
           }
           if (streamData[0] == obex_put_final_bit)
           {
               bool recog = unpackMes(numberOfReadBytes, streamData, baseStream, serialPort2);
               if (!recog)
                   return "error";
               return "obex_put_final_bit";
           }
           return "";

       }

   
        /// <summary>
        /// The packet length at offsets 1–2 is read with BitConverter, so bytes 10 00 give 16 on
        /// little-endian hardware. Headers are scanned from offset 3, and bytes that match no
        /// header id are skipped one at a time.
        /// </summary>
        private bool unpackMes(int ndRead, byte[] bufferTot, System.IO.Stream baseStream, System.IO.Ports.SerialPort serialPort2)
       {
            byte[] keepLb = new byte[2];       //servisna promenljiva, sluze za pomeranje indeksa za podatak velicine 2 bajta
            int in1=0;
            while (in1 < 2) { keepLb[in1] = bufferTot[in1 + 1]; in1++;} //prebacimo 2 bajta za duzinu u niz horuza konverziju za duzinu
            Int16 packetLenToRead = BitConverter.ToInt16(keepLb, 0);   //duzina pakta u bajtovima
            int ip=3; 
            while (ip < ndRead)
            {
                    if (bufferTot[ip] == obex_length)      //C3,   duzina paketa u koji se pakuje fajl.
                    {
                        keepLb = new byte[4];           //za duzinu se koriste 4 bajta
                        in1 = 0;
                        // Copies the four bytes after the C3 id and leaves ip on the last of them,
                        // so the ip++ below moves to the next header.
                        while (in1 < 4) { keepLb[in1] = bufferTot[ip + 1]; in1++; ip++; }
                        _fileLenToRead = BitConverter.ToInt32(keepLb, 0);   //duzina fajla u bajtovima
                    }
                    if (bufferTot[ip] == obex_name)      //2 bajta za ime, 1 bajt 01
                    {
                        string fileName = NameInPacket(bufferTot, ndRead,ip, packetLenToRead );
                        if (fileName == string.Empty)
                        {
                            MessageBox.Show("Ime:"+fileName);
                            packetLenToRead = 0;
                            return false;
                        }
                        // Skips by the name header's own length minus one; for a length of 21, ip
                        // moves 20 and then the ip++ lands on the next header.
                        ip += BitConverter.ToInt16(bufferTot, ip + 1) - 1;   //preskocimo zaglavlje imena
                    }
                    if (bufferTot[ip] == obex_body || bufferTot[ip] == obex_end_body)
                    {
                        BodyInPacket(bufferTot, ndRead,ip, packetLenToRead, baseStream, serialPort2);
                        // The body runs to the end of the buffer, so the scan stops here.
                        ip = ndRead;
                    }

                ip++;
            }
          
            return true;

       }
        
        /// <summary>
        /// The name length is the header length minus 6, and one byte of every two is kept. For a
        /// header length of 15, nameLen is 9, the loop copies the bytes at offsets 0, 2, 4, 6 and 8
        /// of the name data, and 1 + 9/2 = 5 bytes are decoded. The first name in a session is
        /// stored and opens the file; every later name has to match it, and "" signals a failure.
        /// </summary>
        private string NameInPacket(byte[] bufferTot, int ndRead, int iip, int packetLenToRead)
        {
            string nameTmp = null;
            byte[] keepLb = new byte[2];       //servisna promenljiva, sluze za pomeranje indeksa za podatak velicine 2 bajta
            int in1 = 0;
            while (in1 < 2) { keepLb[in1] = bufferTot[iip + 1]; in1++; iip++; } //prebacimo 2 bajta za duzinu u niz horuza konverziju za duzinu
            int nameLenToRead = BitConverter.ToInt16(keepLb, 0)-6;                                  //duzina imena u bajtovima
            byte[] bName = new byte[nameLenToRead];                                       //tu sa smestati ime fajla iz paketa             
            in1 = 0; 
            int iindexName = 0;
            while (in1 < nameLenToRead)
            {
                bName[iindexName] = bufferTot[iip + 1];                       //u petlji se smesta ime u niz od 2 bajta
                in1 += 2;
                iindexName = in1 / 2;
                iip += 2;
              }

            if (fileName == null)
            {
                fileName = System.Text.Encoding.ASCII.GetString(bName, 0, 1 + nameLenToRead / 2);
               if( SetFile(bufferTot, ndRead))
               return fileName;
               else
                   return "";
            }
            else
            {
                nameTmp = System.Text.Encoding.ASCII.GetString(bName, 0, 1 + nameLenToRead / 2);
                if (nameTmp != fileName)
                    return "";
                else return nameTmp;
                 
            }
          
           
        }
        /// <summary>
        /// Only the last path segment is kept, so the file is created in the process's working
        /// directory. An existing file is truncated by FileMode.Create, and any exception is stored
        /// for ErrorMes and returns false.
        /// </summary>
        private bool SetFile(byte [] bufferx,int numR)
        {
                        try
                        {
                            string fn = System.IO.Path.GetFileName(fileName.Trim());
                            System.IO.FileInfo fInfo = new System.IO.FileInfo(fn);
                            if (!fInfo.Exists)
                            {
                                file = new System.IO.FileStream(fn, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
                            }
                            else
                            {
                                file = new System.IO.FileStream(fn, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                            }
                        }
                        catch (Exception exx) { error = "Cannot open " + exx.ToString(); return false; }
                        return true;
        }
        /// <summary>
        /// Writes every byte after the body header's length field up to the end of the current
        /// read. It then polls the port every 10 ms, with no timeout, writing each further read
        /// into the file, until reads totalling the packet length have been taken. For example,
        /// with a packet length of 1024 and 600 bytes in the first read, 424 more are read.
        /// streamRead grows with every write, which drives Form1's progress bar.
        /// </summary>
        private void BodyInPacket(byte[] bufferTot, int ndRead, int iip, int packetLenToRead, System.IO.Stream baseStream, System.IO.Ports.SerialPort serialPort2)
        {
            byte[] keepLb = new byte[2];       //servisna promenljiva, sluze za pomeranje indeksa za podatak velicine 2 bajta
            int in1 = 0;
            while (in1 < 2) { keepLb[in1] = bufferTot[iip + 1]; in1++; iip++; } //prebacimo 2 bajta za duzinu u niz horuza konverziju za duzinu
            int bodyNameLenToRead = BitConverter.ToInt16(keepLb, 0) - 1;  //duzina tela u bajtovima
            int packetLenTR = packetLenToRead - bodyNameLenToRead;

                file.Write(bufferTot, iip + 1, ndRead - iip - 1);
                 _streamRead += ndRead - iip - 1;
            if (bufferTot[ndRead - packetLenTR]== obex_body)
                packetLenTR++;
            bytesReadTotal += ndRead;
            packetLenToRead -= ndRead;
            
            while (packetLenToRead > 0)
            {
                while (serialPort2.BytesToRead > 0)
                {
                    ndRead = baseStream.Read(bufferTot, 0, bufferTot.Length);
                    bytesReadTotal += ndRead;
                    // When a read goes past the remaining length and ends with the body id byte,
                    // that final byte is not written.
                    if(ndRead > packetLenToRead && bufferTot[ndRead - 1]==obex_body)
                        ndRead--;
                    file.Write(bufferTot, 0, ndRead);
                    _streamRead += ndRead;

                    packetLenToRead -= ndRead;
                }
                Thread.Sleep(10);
            }
        }
        /// <summary>
        /// Returns the last stored error; a later success does not clear it.
        /// </summary>
        public string ErrorMes()
        {
            return error;
        }

    }
}
