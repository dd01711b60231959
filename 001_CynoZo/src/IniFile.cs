/*
 * Reads and writes one INI file through the Windows profile API, using the path given to the
 * constructor. Section and key listings pass a zero section or key so that Windows fills a byte
 * buffer with null-separated names. That buffer is doubled until the list fits. Value reads and
 * writes go through a named mutex shared by every instance, and if the wait times out they run
 * anyway without it. The listing methods never take the mutex.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;

namespace CynoZo
{
    public class IniFile
    {
        /// <summary>
        /// A named mutex is visible to other processes on the machine as well as to every instance
        /// here. The false argument means it is created without being owned.
        /// </summary>
        private static Mutex objMutex = new Mutex(false, "Mutex_Tordera11_ServiceInfo.ini");

        /// <summary>
        /// Passed as FileName in every call below, so changing it redirects all later reads and
        /// writes.
        /// </summary>
        public string path;

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string Section,
                                                        string Key,
                                                        string Value,
                                                        StringBuilder Result,
                                                        int Size,
                                                        string FileName);

        /// <summary>
        /// Declaring Key as int lets 0 reach Windows as a null key, which returns every key name in
        /// the section into the byte array.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string Section,
                                                        int Key,
                                                        string Value,
                                                        [MarshalAs(UnmanagedType.LPArray)] byte[] Result,
                                                        int Size,
                                                        string FileName);

        /// <summary>
        /// An int Section of 0 becomes a null section, which returns every section name in the
        /// file.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(int Section,
                                                        string Key,
                                                        string Value,
                                                        [MarshalAs(UnmanagedType.LPArray)] byte[] Result,
                                                        int Size,
                                                        string FileName);

        [DllImport("kernel32")]
        private static extern int WritePrivateProfileString(string section,
                                                            string key,
                                                            string val,
                                                            string FileName);

        /// <summary>
        /// INIFile Constructor.
        /// </summary>
        /// <param name="INIPath"></param>
        public IniFile(string INIPath)
        {
            path = INIPath;
        }


        /// <summary> 
        /// Gets a list of all the sections and returns them as an array.
        /// </summary> 
        public string[] GetSectionNames()
        {
            const int BASE_BUF_SIZE = 500;
            byte[] bytesBuffer = null;
            int dwSize = BASE_BUF_SIZE;
            int dwResult = 0;

            while (true)
            {
                // get the sections from the INI into an ANSI buffer 

                bytesBuffer = new byte[dwSize];
                dwResult = GetPrivateProfileString(0, "", "", bytesBuffer, dwSize, path);

                // When the name list does not fit, Windows returns the size minus 2. Any smaller
                // count means the whole list fit; for example, 498 from a 500-byte buffer retries
                // with 1000.
                if (dwResult < dwSize - 2)
                {
                    // parse the buffer into strings splitting on the nulls 
                    string strBuffer = System.Text.Encoding.ASCII.GetString(bytesBuffer, 0, dwResult - (dwResult > 0 ? 1 : 0));
                    // Taking one byte off the count drops the null after the last name, so a\0b\0
                    // (count 4) splits into a and b. A count of 0 yields one empty string.
                    return (strBuffer.Split(new char[] { '\0' }));
                }
                else
                    dwSize *= 2;
            }
        }

        public string[] GetEntryNames(string section)
        {
            const int BASE_BUF_SIZE = 500;
            int dwSize = BASE_BUF_SIZE;
            int dwResult = 0;
            byte[] bytesBuffer = null;

            while (true)
            {
                bytesBuffer = new byte[dwSize];
                // Same doubling loop as GetSectionNames, but with a null key inside the given
                // section.
                dwResult = GetPrivateProfileString(section, 0, "", bytesBuffer, dwSize, path);

                if (dwResult < dwSize - 2)
                {
                    string strBuffer = System.Text.Encoding.ASCII.GetString(bytesBuffer, 0, dwResult - (dwResult > 0 ? 1 : 0));
                    return (strBuffer.Split(new char[] { '\0' }));
                }
                else
                    dwSize *= 2;
            }
        }

        public string GetEntryValue(string section, string entry, string strDefaultValue)
        {
            int dwSize = 255;
            int charsReturned=0;
            StringBuilder sb = new StringBuilder(dwSize);

            // Waits up to 30 seconds; on timeout the read still happens, just without holding the
            // mutex.
            if (objMutex.WaitOne(30000))
            {
                charsReturned = GetPrivateProfileString(section, entry, "", sb, dwSize, path);
                objMutex.ReleaseMutex();
            }
            else
                charsReturned = GetPrivateProfileString(section, entry, "", sb, dwSize, path);

            // A missing key and an empty value both return 0 because the default passed to Windows
            // is empty, so both give strDefaultValue.
            if (charsReturned < 1)
                return strDefaultValue;

            // Windows truncates a value that does not fit and returns the size minus 1. So 254
            // from a 255-char buffer repeats the read at 510, and a value of exactly 254 chars
            // costs one extra read.
            while (charsReturned >= dwSize - 1) // the buffer on return is full, there's more to retrieve
            {                               // Let's double our buffer size and try again
                dwSize *= 2;    // doubling strategy should be the most efficient for large strings, gives us logarithmic 
                                // runtime as opposed to linear for the fixed increment strategy
                                // and we can stop after the 2nd iteration for short strings

                sb = new StringBuilder(dwSize);     // allocate a StringBuilder big enough

                // try to get the string again
                if (objMutex.WaitOne(30000))
                {
                    charsReturned = GetPrivateProfileString(section, entry, "", sb, dwSize, path);
                    objMutex.ReleaseMutex();
                }
                else
                    charsReturned = GetPrivateProfileString(section, entry, "", sb, dwSize, path);
            }
            return sb.ToString();
        }

        public bool WriteEntryValue(string strSection, string strKey, string strValue)
        {
            bool success = false;

            // Writes wait up to 60 seconds, then go ahead without the mutex on timeout.
            if (objMutex.WaitOne(60000))
            {
                // A nonzero return from Windows means success. A null strValue deletes the key,
                // and a null strKey deletes the section.
                success = (WritePrivateProfileString(strSection, strKey, strValue, path) != 0);
                objMutex.ReleaseMutex();
            }
            else
                success = (WritePrivateProfileString(strSection, strKey, strValue, path) != 0);

            return success;
        }
    }
}
