/*
 * Builds a Simple MAPI message from a subject, body, recipient list and attachment paths and hands
 * it to MAPISendMail, which shows the user's mail program with it. Callers fill Recipients and
 * Files after construction and then call ShowDialog. ShowDialog copies both lists into unmanaged
 * arrays, points the message at them, and frees them in a finally block whether or not the call
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BootstapperUX
{
    /// <summary>
    /// An e-mail that opens in the user's mail program, through Simple MAPI's MAPISendMail, with
    /// its recipients and attached files filled in. It works on Windows only.
    /// </summary>
    public class MapiMailMessage
    {
        /// <summary>
        /// MAPI_LOGON_UI lets MAPI prompt for a logon when no session exists, and MAPI_DIALOG shows
        /// the compose window instead of sending at once; both are passed together.
        /// </summary>
        private const int MAPI_LOGON_UI = 0x1;
        private const int MAPI_DIALOG = 0x8;
        private const int MAPI_TO = 1;

        public List<string> Recipients { get; private set; }
        public List<string> Files { get; private set; }

        private string _Subject;
        private string _Body;

        public MapiMailMessage(string Subject, string Body)
        {
            _Subject = Subject;
            _Body = Body;
            Recipients = new List<string>();
            Files = new List<string>();
        }

        /// <summary>
        /// Opens the mail program's window with the message; the user sends it from there.
        /// </summary>
        public void ShowDialog()
        {
            var RecipientArray = new MapiRecipDesc[Recipients.Count];
            for (int i = 0; i < Recipients.Count; i++)
                RecipientArray[i] = new MapiRecipDesc { ulRecipClass = MAPI_TO, lpszName = Recipients[i], lpszAddress = "SMTP:" + Recipients[i] };
            var FileArray = new MapiFileDesc[Files.Count];
            for (int i = 0; i < Files.Count; i++)
                FileArray[i] = new MapiFileDesc { nPosition = -1, lpszPathName = Files[i] };

            var Message = new MapiMessage { lpszSubject = _Subject, lpszNoteText = _Body };
            Message.nRecipCount = RecipientArray.Length;
            Message.lpRecips = ToUnmanaged(RecipientArray);
            Message.nFileCount = FileArray.Length;
            Message.lpFiles = ToUnmanaged(FileArray);
            try
            {
                MAPISendMail(IntPtr.Zero, IntPtr.Zero, Message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
            }
            finally
            {
                // The counts come from the arrays, not from Message, and match what ToUnmanaged
                // wrote; an empty list gave a zero pointer, which FreeUnmanaged skips.
                FreeUnmanaged<MapiRecipDesc>(Message.lpRecips, RecipientArray.Length);
                FreeUnmanaged<MapiFileDesc>(Message.lpFiles, FileArray.Length);
            }
        }

        /// <summary>
        /// Copies the structures into one unmanaged block, laid out as the C array that MAPI reads.
        /// </summary>
        private static IntPtr ToUnmanaged<T>(T[] Items)
        {
            if (Items.Length == 0) return IntPtr.Zero;
            int Size = Marshal.SizeOf(typeof(T));
            IntPtr Block = Marshal.AllocHGlobal(Size * Items.Length);
            for (int i = 0; i < Items.Length; i++)
                Marshal.StructureToPtr(Items[i], Block + i * Size, false);
            return Block;
        }

        private static void FreeUnmanaged<T>(IntPtr Block, int Count)
        {
            if (Block == IntPtr.Zero) return;
            int Size = Marshal.SizeOf(typeof(T));
            for (int i = 0; i < Count; i++)
                Marshal.DestroyStructure(Block + i * Size, typeof(T));
            Marshal.FreeHGlobal(Block);
        }

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
        private static extern int MAPISendMail(IntPtr lhSession, IntPtr ulUIParam, MapiMessage lpMessage, int flFlags, int ulReserved);

        /// <summary>
        /// The field order and types mirror the native Simple MAPI structures.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiMessage
        {
            public int ulReserved;
            public string lpszSubject;
            public string lpszNoteText;
            public string lpszMessageType;
            public string lpszDateReceived;
            public string lpszConversationID;
            public int flFlags;
            public IntPtr lpOriginator;
            public int nRecipCount;
            public IntPtr lpRecips;
            public int nFileCount;
            public IntPtr lpFiles;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MapiRecipDesc
        {
            public int ulReserved;
            public int ulRecipClass;
            public string lpszName;
            public string lpszAddress;
            public int ulEIDSize;
            public IntPtr lpEntryID;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MapiFileDesc
        {
            public int ulReserved;
            public int flFlags;
            public int nPosition;
            public string lpszPathName;
            public string lpszFileName;
            public IntPtr lpFileType;
        }
    }
}
