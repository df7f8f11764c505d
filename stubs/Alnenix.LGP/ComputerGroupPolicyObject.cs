// Stand-in for ComputerGroupPolicyObject of the maker's Alnenix.LGP.dll (see README.md). Windows'
// local group policy object does not exist here: this keeps the User and Machine Registry.pol
// folders under one root folder and does no more.
using System;
using System.IO;

namespace Alnenix.LGP
{
    public enum GroupPolicySection
    {
        User,
        Machine
    }

    public class ComputerGroupPolicyObject
    {
        /// <summary>
        /// Root of both sections: "GroupPolicy" in the common application data folder (Windows keeps
        /// the real one in System32\GroupPolicy)
        /// </summary>
        private static readonly string _rootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GroupPolicy");

        /// <summary>
        /// Returns the folder of the section's Registry.pol
        /// </summary>
        public string GetPathTo(GroupPolicySection section)
        {
            return Path.Combine(_rootPath, section.ToString());
        }

        /// <summary>
        /// Creates both section folders, and an empty Registry.pol where a section has none yet
        /// </summary>
        public void Save()
        {
            foreach (GroupPolicySection section in Enum.GetValues(typeof(GroupPolicySection)))
            {
                string polPath = Path.Combine(GetPathTo(section), "Registry.pol");
                Directory.CreateDirectory(GetPathTo(section));
                if (!File.Exists(polPath)) new PolFile().SaveFile(polPath);
            }
        }
    }
}
