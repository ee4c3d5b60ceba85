// Stand-in for the .NET Framework's serial event thread, which Mono lacks: Mono opens, reads
// and writes serial ports but never raises SerialPort.DataReceived. This launcher runs the
// program through its own entry point and, on one worker thread, raises DataReceived for the
// program's open ports whenever bytes wait and no earlier handler is still running.
// Use: mono Launcher.exe <path of FileTranServer.exe>
using System;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Launcher
{
    public static class Launcher
    {
        [STAThread]
        static void Main(string[] args)
        {
            Assembly program = Assembly.LoadFrom(args[0]);
            new Thread(RaiseDataReceived) { IsBackground = true }.Start();
            program.EntryPoint.Invoke(null, null);
        }

        /// <summary>
        /// The event loop: never returns. The handlers run on its thread, one at a time.
        /// </summary>
        public static void RaiseDataReceived()
        {
            MethodInfo onDataReceived = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new Type[] { typeof(SerialDataReceivedEventArgs) }, null);
            SerialDataReceivedEventArgs chars = (SerialDataReceivedEventArgs)Activator.CreateInstance(typeof(SerialDataReceivedEventArgs),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SerialData.Chars }, null);
            while (true)
            {
                foreach (SerialPort port in Ports())
                {
                    // Raised every round while bytes stay unread, unlike the .NET Framework, which
                    // raises it when new bytes arrive.
                    if (port.IsOpen && port.BytesToRead > 0)
                        onDataReceived.Invoke(port, new object[] { chars });
                }
                Thread.Sleep(10);
            }
        }

        // the serial ports that the program's open windows hold
        static SerialPort[] Ports()
        {
            Form[] forms;
            try
            {
                forms = Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (InvalidOperationException)
            {
                return new SerialPort[0];   // the forms changed while they were read: next round
            }
            return forms.SelectMany(form => form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(field => field.FieldType == typeof(SerialPort))
                .Select(field => (SerialPort)field.GetValue(form)))
                .Where(port => port != null).ToArray();
        }
    }
}
