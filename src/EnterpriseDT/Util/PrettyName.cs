using System.Text;

namespace EnterpriseDT.Util
{
    public class PrettyName
    {
        /// <summary>
        /// Splits a property name into words: "ServerAddress" gives "Server Address" and
        /// "FTPServer" gives "FTP Server".
        /// </summary>
        public static string GetPrettyName(string name)
        {
            StringBuilder pretty = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i > 0 && char.IsUpper(c) && (char.IsLower(name[i - 1])
                    || (char.IsUpper(name[i - 1]) && i + 1 < name.Length && char.IsLower(name[i + 1]))))
                {
                    pretty.Append(' ');
                }
                pretty.Append(c);
            }
            return pretty.ToString();
        }
    }
}
