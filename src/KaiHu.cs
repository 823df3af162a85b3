/*
 * Packs a person's name, card type, card number, photo path and the current time into a fixed
 * 344-byte record and hands it to another process by WM_COPYDATA. yjkh builds the record,
 * FindWindow locates the receiving top-level window by its exact title, and SendPayload copies the
 * record into unmanaged memory and sends it synchronously. If no such window exists, nothing is
 * sent.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;


namespace assmb1
{
    internal class KaiHu
    {

        private const uint WM_COPYDATA = 0x004A;
        private const uint SMTO_NORMAL = 0x0000;
        private const int TIMEOUT_MS = 5000;

        /// <summary>
        /// Sequential layout keeps the field order and pointer-sized fields of the native
        /// COPYDATASTRUCT, so the receiver reads it directly from the pointer passed as lParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextW(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessageTimeout(
            IntPtr hWnd,
            uint Msg,
            IntPtr wParam,
            IntPtr lParam,
            uint fuFlags,
            uint uTimeout,
            out IntPtr lpdwResult);


        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Walks all top-level windows and returns the first whose title equals the given text
        /// exactly, or IntPtr.Zero if none matches.
        /// </summary>
        private static IntPtr FindWindow(string title)
        {
            IntPtr result = IntPtr.Zero;

            EnumWindows((hWnd, lParam) =>
            {
                StringBuilder sb = new StringBuilder(512);

                // 获取窗口标题（宽字符版本）
                GetWindowTextW(hWnd, sb, 512);

                // The comparison is ordinal and case-sensitive, and titles longer than 511
                // characters are cut off by the buffer, so they never match a full title.
                if (sb.ToString() == title)
                {
                    result = hWnd;
                    return false; // 停止枚举
                }

                return true; // 继续枚举
            }, IntPtr.Zero);

            return result;
        }

        /// <summary>
        /// Returns true only if the target processed the message within TIMEOUT_MS; a timeout or
        /// failure returns false.
        /// </summary>
        private static bool SendPayload(IntPtr hWnd, byte[] payload)
        {
            IntPtr unmanagedData = IntPtr.Zero;
            IntPtr unmanagedStruct = IntPtr.Zero;

            try
            {
                unmanagedData = Marshal.AllocHGlobal(payload.Length);
                Marshal.Copy(payload, 0, unmanagedData, payload.Length);

                COPYDATASTRUCT cds = new COPYDATASTRUCT
                {
                    dwData = (IntPtr)2153,
                    cbData = payload.Length,
                    lpData = unmanagedData
                };

                int structSize = Marshal.SizeOf(cds);
                unmanagedStruct = Marshal.AllocHGlobal(structSize);
                // The struct's lpData points to the payload buffer, so both blocks must stay
                // allocated until SendMessageTimeout returns.
                Marshal.StructureToPtr(cds, unmanagedStruct, false);

                IntPtr result;
                IntPtr sendResult = SendMessageTimeout(
                    hWnd,
                    WM_COPYDATA,
                    IntPtr.Zero,
                    unmanagedStruct,
                    SMTO_NORMAL,
                    TIMEOUT_MS,
                    out result);

                return sendResult != IntPtr.Zero;
            }
            finally
            {
                // Freeing happens only after the synchronous send has returned, and also runs if
                // an allocation or copy throws part way.
                if (unmanagedStruct != IntPtr.Zero)
                    Marshal.FreeHGlobal(unmanagedStruct);

                if (unmanagedData != IntPtr.Zero)
                    Marshal.FreeHGlobal(unmanagedData);
            }
        }



        public static void yjkh(string nameStr, int cardType, string card, string photo) {
            try
            {

                // Layout: name at 0–19, card type at 20–23, card number at 24–83, photo path at
                // 84–339, Unix seconds at 340–343; unused bytes stay zero.
                byte[] payload = new byte[344];
      
                // Code page 936 text longer than 20 bytes is truncated; a three-character Chinese
                // name takes 6 bytes, leaving 14 zero bytes.
                byte[] nameBytes = Encoding.GetEncoding(936).GetBytes(nameStr);
                Array.Copy(nameBytes, 0, payload, 0, Math.Min(nameBytes.Length, 20));

     
                // BitConverter writes the int in the machine's byte order.
                byte[] cardTypeBytes = BitConverter.GetBytes(cardType);
                Array.Copy(cardTypeBytes, 0, payload, 20, 4);

                byte[] cardBytes = Encoding.ASCII.GetBytes(card);
                Array.Copy(cardBytes, 0, payload, 24, Math.Min(cardBytes.Length, 60));

                // A relative photo name is resolved against the current working directory, so the
                // receiver gets an absolute path.
                string fullImgPath = Path.Combine(Directory.GetCurrentDirectory(), photo);
                byte[] imgBytes = Encoding.GetEncoding(936).GetBytes(fullImgPath);
                Array.Copy(imgBytes, 0, payload, 84, Math.Min(imgBytes.Length, 256));

                long unixTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                // The seconds count is narrowed to a 32-bit int to fit its four-byte slot.
                byte[] timeBytes = BitConverter.GetBytes((int)unixTime);
                Array.Copy(timeBytes, 0, payload, 340, 4);

                
                IntPtr hwnd = FindWindow("QCODE_DIALOG_AGENT");
                if (hwnd == IntPtr.Zero)
                    return;

                // The send result is ignored, and any exception in this method is discarded
                // without a report to the caller.
                SendPayload(hwnd, payload);
            }
            catch (Exception)
            {
              
            }


        }
    }
}
