// Zastupuje AutoItX3Lib - interop COM objektu AutoItX3 (automatizacia okien Windows, AutoItX3.dll).
// Cleny, ktore potrebuje sledovanie okna s PIN (okna podla "[CLASS:...]", aktivacia, navrch, posielanie klaves).
// Ako na kazdom Linuxe, COM server tu nie je: vytvorenie objektu zlyha ako v COM (REGDB_E_CLASSNOTREG).
using System.Runtime.InteropServices;

namespace AutoItX3Lib
{
    public interface IAutoItX3
    {
        int WinWait(string title, string text = "", int timeout = 0);
        int WinExists(string title, string text = "");
        void WinActivate(string title, string text = "");
        void WinSetOnTop(string title, string text, int flag);
        int ControlSend(string title, string text, string control, string sendText, int flag = 0);
        void Send(string keys, int flag = 0);
    }

    public class AutoItX3 : IAutoItX3
    {
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

        public AutoItX3()
        {
            throw NotRegistered();
        }

        private static COMException NotRegistered()
            => new COMException("Retrieving the COM class factory for AutoItX3 failed: class not registered.", REGDB_E_CLASSNOTREG);

        public int WinWait(string title, string text = "", int timeout = 0) => throw NotRegistered();
        public int WinExists(string title, string text = "") => throw NotRegistered();
        public void WinActivate(string title, string text = "") => throw NotRegistered();
        public void WinSetOnTop(string title, string text, int flag) => throw NotRegistered();
        public int ControlSend(string title, string text, string control, string sendText, int flag = 0) => throw NotRegistered();
        public void Send(string keys, int flag = 0) => throw NotRegistered();
    }
}
