// Jump agent stand-in (the real agent is an external program that is not part of this product):
// holds the mutex "JumpAgentMutex" while it runs and answers on the pipe "JumpAgentPipe":
// "state" with "ok" and "on" or "off", "start" and "stop" with "ok" and a status line.
using System.IO.Pipes;
using System.Text;

namespace Meltalor.JumpAgent {
    public static class Program {
        public static void Main(string[] args) {
            using var mutex = new Mutex(true, "JumpAgentMutex", out var createdNew);
            if (!createdNew) {
                return;
            }
            bool isOn = false;
            while (true) {
                using var pipe = new NamedPipeServerStream("JumpAgentPipe", PipeDirection.InOut, 1);
                pipe.WaitForConnection();
                var buffer = new byte[256];
                var request = Encoding.UTF8.GetString(buffer, 0, pipe.Read(buffer, 0, buffer.Length)).Trim();
                string answer;
                switch (request) {
                    case "state":
                        answer = "ok\n" + (isOn ? "on" : "off");
                        break;
                    case "start":
                        isOn = true;
                        answer = "ok\nStarted.";
                        break;
                    case "stop":
                        isOn = false;
                        answer = "ok\nStopped.";
                        break;
                    default:
                        answer = "error\nUnknown request: " + request;
                        break;
                }
                var bytes = Encoding.UTF8.GetBytes(answer);
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
            }
        }
    }
}
