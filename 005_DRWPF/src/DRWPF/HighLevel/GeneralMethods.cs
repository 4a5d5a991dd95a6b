using DRWPF.SydeRio;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;

namespace DRWPF.HighLevel
{
    public static class GeneralMethods
    {
        /// <summary>
        /// Loaded once for the process and shared by every GetStyle call.
        /// </summary>
        private static readonly ResourceDictionary rd = new ResourceDictionary { Source = new Uri("/Publisher;component/Themes/Generic.xaml", UriKind.RelativeOrAbsolute) };        

        /// <summary> 
        /// Useful for returning assembly data as a string, typically for the number of times the file has been released.
        /// </summary>
        /// <returns>ints divided by dots</returns>
        public static short[] GetAssemblyProductVersion_Ints()
        {
            return StringToInts(GetAssemblyProductVersion());
        }

        public static short[] StringToInts(string str)
        {
            // For example, "1.2.x.70000" becomes {1,2,0,0}: parts that are non-numeric or outside
            // short range become 0. A null str throws.
            string[] spl = str.Split('.');
            short[] ret = new short[spl.Length];
            for(int i = 0; i< spl.Length; i++) {
                if (!short.TryParse(spl[i], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var val)) {
                    val = 0;
                }
                
                ret[i] = val;
            }

            return ret;
        }

        public static string GetAssemblyProductVersion() {
            return FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
        }

        public static Style GetStyle(string key)
        {
            // The lock serialises lookups from different threads on the shared dictionary. A
            // missing key or a non-Style value returns null.
            lock(rd){return rd[key] as Style;}
        }

        /// <summary> Returns an equal length string such that 3 with totalnumfiles of 103 gets returned as 003.<br/>
        /// or num 10 and total 210. Num 10 returns as 010.
        /// </summary>
        /// <param name="num">The file number</param>
        /// <param name="totalFiles">The total number of files that are in the loop.</param>
        public static string FileNumberToString(int num, int totalFiles)
        {
            // A num larger than the total, or below 1, is returned without padding.
            if (totalFiles < num)
            {
                return num.ToString();
            }

            if (num < 1)
            {
                return num.ToString();
            }

            // For example, num 3 and total 103 give floor(log10 103) = 2 and floor(log10 3) = 0,
            // so two zeros are added and the result is "003".
            int leadingzerostotal = (int)Math.Log10(totalFiles);
            int leadingzerosofNum = (int)Math.Log10(num);
            int totalZeroesNeeded = leadingzerostotal - leadingzerosofNum;
            StringBuilder sb = new StringBuilder(leadingzerostotal + 1);

            while (totalZeroesNeeded > 0)
            {
                sb.Append('0');
                totalZeroesNeeded--;
            }

            sb.Append(num);
            return sb.ToString();
        }

    }


}
