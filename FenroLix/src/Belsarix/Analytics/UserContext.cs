using System;
using System.IO;
using System.Linq;

namespace Belsarix.Analytics
{
    /// <summary>
    /// Lazily created single instance holding a persistent anonymous user id shared across runs.
    /// </summary>
    public class UserContext
    {
        private static UserContext s_Me;
        /// <summary>
        /// The lazy creation has no locking, so concurrent first access could build two instances.
        /// </summary>
        public static UserContext Me
        {
            get
            {
                if (s_Me == null)
                {
                    s_Me = new UserContext();
                }
                return s_Me;
            }
        }

        private string m_ID;
        public string ID { get { return m_ID; } }

        private UserContext()
        {
            // User context ID is not sensitive and stored in AppData as a text file
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Belsarix");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            string user_id_file = Path.Combine(folder, "BelsarixUserID.txt");

            // A file whose content fails the check is replaced by a freshly generated id below.
            if (File.Exists(user_id_file))
            {
                string id = File.ReadAllText(user_id_file);
                if (CheckID(id))
                {
                    m_ID = id;
                }
            }

            // Generate new ID
            if (m_ID == null)
            {
                m_ID = System.Guid.NewGuid().ToString();
                // Persisting the new id keeps the same id on later runs; a write failure throws
                // out of the constructor.
                File.WriteAllText(user_id_file, m_ID);
            }
        }

        private static bool CheckID(string id)
        {
            // Check value is safe (alpha-numeric string)
            if (id.Length == 0 || id.Length > 100) return false; // Ensure length of string is limited
            // A GUID string passes this check, since it is only hex digits and hyphens.
            if (!id.All(c => Char.IsDigit(c) || Char.IsLetter(c) || Char.IsWhiteSpace(c) || "_-".Contains(c))) return false; // Ensure characters are safe
            return true;
        }
    }
}
