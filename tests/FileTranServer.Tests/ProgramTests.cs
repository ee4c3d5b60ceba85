// What the program does, tried as its user does it: Program.Main opens the real window, the
// launcher's loop raises DataReceived, and the far end of the null-modem line of
// stubs/serial-line.sh is the sending device. Run the tests with the README's test command.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FileTranServer.Tests
{
    /// <summary>
    /// The running program, one window for all the tests, in a working folder of its own.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "filetran-" + Guid.NewGuid().ToString("N"));
        public Form1 Form;
        public Exception PumpError;

        public ProgramFixture()
        {
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
            // The program's own entry point runs on a background STA thread, as a WinForms message
            // loop needs, so it does not keep the test process alive after the tests end.
            Thread ui = new Thread(() => typeof(Form1).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // The launcher's loop never returns, so an exception is the only way it ends. That
            // exception is kept in PumpError and shown when a client times out, because without
            // this loop DataReceived is never raised.
            new Thread(() =>
            {
                try { Launcher.Launcher.RaiseDataReceived(); }
                catch (Exception e) { PumpError = e; }
            }) { IsBackground = true }.Start();
            // Form is assigned inside the predicate. The wait also needs a created handle, because
            // Invoke and BeginInvoke on the form fail without one.
            ProgramTests.Wait(() => (Form = Application.OpenForms.OfType<Form1>().FirstOrDefault()) != null && Form.IsHandleCreated);
        }

        public void Dispose()
        {
            Form.Invoke(new Action(Form.Close));
        }
    }

    /// <summary>
    /// One ProgramFixture, and so one window and one working folder, is shared by every test here.
    /// Each test that needs a listening port therefore calls Listen itself.
    /// </summary>
    public class ProgramTests : IClassFixture<ProgramFixture>
    {
        const string ServerEnd = "/dev/ttyUSB0", ClientEnd = "/tmp/filetran-client";
        readonly ProgramFixture program;

        public ProgramTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void StartListsThePortsAndOpensTheLog()
        {
            Assert.Equal("File Transfer Serial Server", program.Form.Text);
            Assert.Contains(ServerEnd, Get<ListBox>("listBox1").Items.Cast<string>());
            // On Unix this Windows-style path is not rooted, so Path.Combine keeps it as a single
            // file name inside Folder. That is where the log opened at start appears.
            Assert.True(File.Exists(Path.Combine(program.Folder, @"C:\mojlog.txt")));
        }

        [Fact]
        public void ListenNeedsAPortThatOpens()
        {
            ListBox ports = Get<ListBox>("listBox1");
            Ui(() => ports.ClearSelected());
            Assert.Equal("Select comm port!", ClickAndCloseBox("listen"));

            // A path in the fresh folder names no device, so the open fails. The item is removed
            // afterwards so the shared list again holds only real ports.
            string unplugged = Path.Combine(program.Folder, "ttyUSB9");
            Ui(() => { ports.Items.Add(unplugged); ports.SelectedItem = unplugged; });
            Assert.StartsWith("Cann't open serial port.", ClickAndCloseBox("listen"));
            Ui(() => ports.Items.Remove(unplugged));

            Listen();
            Assert.Equal(ServerEnd, Get<Label>("com").Text);
        }

        [Fact]
        public void ReceivesTwoFilesInOneRun()
        {
            Listen();
            // Seed 1 gives the same photo bytes on every run. If the server answers
            // A0070010000004, the client reads bytes 5-6 as 1024. With 34 header bytes, the first
            // put carries 1024-6-34 = 984 bytes and later puts carry 1018, so 69 puts in all.
            byte[] photo = new byte[70000], note = Encoding.ASCII.GetBytes("second file, whole.");
            new Random(1).NextBytes(photo);

            // Mono's TextBox slows down as it fills: the monitor is cleared while the photo comes, as a user would
            using (new System.Threading.Timer(_ => Ui(() => Get<Button>("clear").PerformClick()), null, 0, 200))
                Assert.Equal(0, Send("IMG_0001.JPG", photo));
            Assert.Equal(photo, File.ReadAllBytes(Path.Combine(program.Folder, "IMG_0001.JPG")));
            // fileLenToRead holds the length the C3 header carried.
            Assert.Equal(photo.Length, Get<ServerSerial>("serverSerial").fileLenToRead);

            Assert.Equal(0, Send("note.txt", note));
            Assert.Equal(note, File.ReadAllBytes(Path.Combine(program.Folder, "note.txt")));
            // The monitor was last cleared during the photo, so this is the note's connect answer.
            Assert.Contains("A0070010000004", Get<TextBox>("monitor").Text);
            Assert.True(File.Exists(Path.Combine(program.Folder, @"C:\mybytelog.txt")));

            // a put that comes in two reads, as on a slow line, named with a folder: it arrives whole, in the working folder
            byte[] letters = Enumerable.Repeat((byte)'H', 900).ToArray();
            // This single final put is 3+33+5+903 = 944 bytes, which fits in 1024. The split at
            // 500 falls inside the 900-byte body.
            byte[] put = Client.Client.Packet(0x82, Client.Client.Header(0x01, Encoding.Unicode.GetBytes("../letters.txt\0")),
                new byte[] { 0xC3 }, BitConverter.GetBytes(letters.Length), Client.Client.Header(0x49, letters));
            using (SerialPort client = OpenClientEnd())
            {
                // The connect body is hand-written with its last two bytes 00 04, and Read(client,
                // 7) consumes the connect answer.
                Write(client, Client.Client.Packet(0x80, new byte[] { 0x10, 0x00, 0x00, 0x04 }));
                Read(client, 7);
                client.Write(put, 0, 500);
                // The pause lets the first 500 bytes arrive as their own read before the rest is
                // sent.
                Thread.Sleep(500);
                client.Write(put, 500, put.Length - 500);
                Assert.Equal(new byte[] { 0xA0, 0x03, 0x00 }, Read(client, 3));
                Write(client, Client.Client.Packet(0x81));
                // These 6 bytes are the A0 03 00 and 81 03 00 answers that the client expects
                // after a disconnect.
                Read(client, 6);
                WaitDisconnected();
            }
            // The file lands in Folder itself, not in its parent, so the "../" part was not
            // followed.
            Assert.Equal(letters, File.ReadAllBytes(Path.Combine(program.Folder, "letters.txt")));
        }

        [Fact]
        public void RefusesANameItCannotCreateOrThatChanges()
        {
            Listen();
            Directory.CreateDirectory(Path.Combine(program.Folder, "a-folder"));
            using (SerialPort client = OpenClientEnd())
            {
                // The first case names an existing folder, which cannot be created as a file. The
                // second case sends a.txt in a non-final put and then renames the file to b.txt.
                foreach (string[] names in new[] { new[] { "a-folder" }, new[] { "a.txt", "b.txt" } })
                {
                    Write(client, Client.Client.Packet(0x80, new byte[] { 0x10, 0x00, 0x00, 0x04 }));
                    Read(client, 7);
                    for (int i = 0; i < names.Length - 1; i++)
                    {
                        Write(client, Put(names[i]));
                        Assert.Equal(new byte[] { 0x90, 0x03, 0x00 }, Read(client, 3));
                    }
                    Write(client, Put(names.Last()));
                    // The box is modal, so it must be closed before the server sends its 81 03 00.
                    Assert.Equal("Ime:", CloseBox());
                    Assert.Equal(new byte[] { 0x81, 0x03, 0x00 }, Read(client, 3));
                    Wait(() => Get<Label>("lblMessage").Text.EndsWith("Error in name. Send disconnect packet."));

                    Write(client, Client.Client.Packet(0x81));
                    Assert.Equal(new byte[] { 0xA0, 0x03, 0x00, 0x81, 0x03, 0x00 }, Read(client, 6));
                    WaitDisconnected();
                }
            }
        }

        [Fact]
        public void DisconnectButtonEndsAConnection()
        {
            Listen();
            using (SerialPort client = OpenClientEnd())
            {
                Write(client, Client.Client.Packet(0x80, new byte[] { 0x10, 0x00, 0x00, 0x04 }));
                Read(client, 7);
                Wait(() => Get<TextBox>("monitor").Text.EndsWith("A0070010000004"));
                // Without this pause, the click could reach the server before it starts waiting
                // for a packet.
                Thread.Sleep(200);   // the server goes on to wait for a packet, as it has by the time a user clicks
                Ui(() => Get<Button>("disconnect").PerformClick());
                Assert.Equal(new byte[] { 0x81, 0x03, 0x00 }, Read(client, 3));
                Assert.StartsWith("<<Disconnected.", Get<Label>("lblMessage").Text);

                // Packet(0xA0) is the three bytes A0 03 00, which the monitor shows as A00300.
                Write(client, Client.Client.Packet(0xA0));   // the client's confirm ends the server's wait for a packet
                Wait(() => Get<TextBox>("monitor").Text.EndsWith("A00300"));
            }
        }

        [Fact]
        public void ClearEmptiesTheMonitor()
        {
            TextBox monitor = Get<TextBox>("monitor");
            // Setting the text and clicking happen in one UI call, so no receive can write to the
            // monitor between them.
            Ui(() => { monitor.Text = "80070010000004"; Get<Button>("clear").PerformClick(); });
            Assert.Equal("", monitor.Text);
        }

        internal static void Wait(Func<bool> done)
        {
            // The predicate is polled on the test thread every 20 ms. The wait fails after 3000
            // polls, about 60 seconds.
            for (int i = 0; !done(); i++)
            {
                Assert.True(i < 3000, "timed out");
                Thread.Sleep(20);
            }
        }

        T Get<T>(string field)
        {
            // This reads a non-public field of the window by name, from the calling thread.
            return (T)typeof(Form1).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(program.Form);
        }

        void Ui(Action action)
        {
            // Invoke runs the action on the UI thread and blocks until the action finishes.
            program.Form.Invoke(action);
        }

        void Listen()
        {
            Ui(() => { Get<ListBox>("listBox1").SelectedItem = ServerEnd; Get<Button>("listen").PerformClick(); });
            Assert.Equal("Listening...", Get<Label>("label1").Text);
        }

        // a click whose handler shows a modal box: returns the box's text
        string ClickAndCloseBox(string button)
        {
            // BeginInvoke is used instead of Invoke because the handler does not return until its
            // modal box closes, so Invoke would block before CloseBox could run.
            program.Form.BeginInvoke(new Action(Get<Button>(button).PerformClick));
            return CloseBox();
        }

        static string CloseBox()
        {
            Form box = null;
            // The box is found by the type name of Mono's message box form. Its text is then read
            // from that form's private msgbox_text field after it closes.
            Wait(() => (box = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(form => form.GetType().Name == "MessageBoxForm")) != null);
            box.Invoke(new Action(box.Close));
            return (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
        }

        // sends a file with the stand-in client, as the device does; its exit code
        int Send(string name, byte[] data)
        {
            // The copy to send is written under "sent" so that its file name becomes the name
            // sent, while the received copy lands in Folder.
            string sent = Path.Combine(program.Folder, "sent");
            Directory.CreateDirectory(sent);
            File.WriteAllBytes(Path.Combine(sent, name), data);
            // No name argument is given, so the client sends the file name. Exit code 0 means
            // every answer matched.
            using (Process client = Process.Start(new ProcessStartInfo("mono", string.Join(" ",
                typeof(Client.Client).Assembly.Location, ClientEnd, Path.Combine(sent, name))) { UseShellExecute = false }))
            {
                // The wait allows 120 seconds. PumpError is included because a dead launcher loop
                // leaves the client waiting.
                Assert.True(client.WaitForExit(120000), "the client is still waiting: " + program.PumpError);
                WaitDisconnected();
                return client.ExitCode;
            }
        }

        // the server has answered a disconnect: wait until it has reopened its port
        void WaitDisconnected()
        {
            // The flog field going null marks the server's end of the disconnect. The 200 ms sleep
            // that follows gives it time to listen again before the next connect.
            Wait(() => Get<object>("flog") == null);
            Thread.Sleep(200);
        }

        static byte[] Put(string name)
        {
            // This builds a non-final put (0x02) whose C3 header declares 1 byte and whose body
            // header 0x48 carries the one byte 0x2A.
            return Client.Client.Packet(0x02, Client.Client.Header(0x01, Encoding.Unicode.GetBytes(name + "\0")),
                new byte[] { 0xC3, 1, 0, 0, 0 }, Client.Client.Header(0x48, new byte[] { 0x2A }));
        }

        static SerialPort OpenClientEnd()
        {
            // The 10-second ReadTimeout makes Read throw TimeoutException when the server stays
            // silent, so a test fails instead of hanging.
            SerialPort client = new SerialPort(ClientEnd) { ReadTimeout = 10000 };
            client.Open();
            return client;
        }

        static void Write(SerialPort port, byte[] packet)
        {
            port.Write(packet, 0, packet.Length);
        }

        static byte[] Read(SerialPort port, int length)
        {
            byte[] answer = new byte[length];
            // A serial Read may return fewer bytes than asked, so the loop repeats until all of
            // them are in; for example, the six disconnect bytes may arrive as two reads of three.
            for (int read = 0; read < length; )
                read += port.Read(answer, read, length - read);
            return answer;
        }
    }
}
