/*
 * Serializable record of one file in an update package: its name, checksum text and optional
 * bytes. Loaded is true exactly when Content is not null, so a listed file may carry no bytes.
 */
using System;

namespace LanteZo
{
    [Serializable()]
    public class UpdatedFile
    {
        #region Fields
        private string name;
        private string checksum;
        private byte[] content;
        #endregion

        #region Properties
        public string Name { get { return name; } set { name = value; } }
        public string Checksum { get { return checksum; } set { checksum = value; } }
        public byte[] Content { get { return content; } set { content = value; } }
        public bool Loaded { get { return content != null; } }
        #endregion
    }
}
