/*
 * Carries file transfer data in two forms: FileItem describes one file with its partition, target
 * path, size, content and an optional URI and name, and FileListItemStruct is one entry of a file
 * listing. FileListItemStruct.ParseTransferData turns a raw listing buffer into a list of these
 * entries. It reads one header and one NUL-terminated UTF-8 name per entry until the buffer ends.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace Pritatro.Common.Communication.Pba
{
    [Serializable]
    public class FileItem
    {
        // User defined constructor
        public FileItem()
        {
            PartionID = 0;
            FilePath = String.Empty;
            FileSize = 0;
            FileContent = null;
        }

        /// <summary>
        /// Constructor for file to transfer.
        /// </summary>
        /// <param name="partionID">Partition ID for the file.</param>
        /// <param name="filePath">File path in the target.</param>
        /// <param name="fileSize">The total file size.</param>
        /// <param name="fileContent">The file content.</param>
        public FileItem(UInt16 partionID, string filePath, int fileSize, byte[] fileContent, string uri = null, string name = null)
        {
            this.PartionID = partionID;
            this.FilePath = filePath;
            this.FileSize = fileSize;
            this.FileContent = fileContent;
            this.URI = uri;
            this.Name = name;
        }

        /// <summary>
        /// This is a public field rather than a property. OptionalField lets formatter streams
        /// written without it still deserialize, and XmlAttribute writes it as the URI attribute.
        /// </summary>
        [XmlAttribute("URI")]
        [OptionalField]
        public string URI;
        [XmlAttribute("PartionID")]
        public UInt16 PartionID
        {
            get;
            set;
        }

        [XmlAttribute("SizeInBytes")]
        public int FileSize
        {
            get;
            set;
        }

        [XmlAttribute("Path")]
        public String FilePath
        {
            get;
            set;
        }

        [XmlElement("Content")]
        public byte[] FileContent
        {
            get;
            set;
        }
        
        [XmlAttribute("Name")]
        public string Name
        {
            get;
            set;
        }
    }

    public class FileListItemStruct
    {
        public TypeOfFile FileType
        {
            get;
            set;
        }

        public Int32 FileSize
        {
            get;
            set;
        }

        public String FileName
        {
            get;
            set;
        }

        public FileListItemStruct()
        {
            FileType = TypeOfFile.Unknown;
            FileSize = 0;
            FileName = "";
        }

        /// <summary>
        /// The byte values match the first header byte of each listing entry; any other byte is
        /// cast through unchanged and has no name.
        /// </summary>
        public enum TypeOfFile : byte
        {
            Unknown = 0x00,
            File = 0x01,
            Directory = 0x02
        }

        /// <summary>
        /// Each entry is a one-byte type, a four-byte big-endian size and a UTF-8 name ended by a
        /// zero byte, with entries packed back to back. An empty buffer yields an empty list, and
        /// null throws ArgumentNullException.
        /// </summary>
        public static List<FileListItemStruct> ParseTransferData(byte[] xferData)
        {
            if (xferData == null)
            {
                throw new ArgumentNullException();
            }

            List<FileListItemStruct> fileList = new List<FileListItemStruct>();
            int index = 0;

            while (index < xferData.Length)
            {
               
                // Five bytes must remain for the type and size header, so a trailing fragment of
                // one to four bytes throws.
                if (xferData.Length - index < 5)
                {
                    throw new ArgumentException("File list entry header is incomplete.", "xferData");
                }

                // Create the return object
                FileListItemStruct item = new FileListItemStruct();
                item.FileType = (FileListItemStruct.TypeOfFile)xferData[index];
                // Size bytes are folded most significant first: bytes 00 00 01 02 give
                // ((0*256+0)*256+1)*256+2 = 258.
                item.FileSize = xferData[index + 1];
                item.FileSize = (item.FileSize * 256) + xferData[index + 2];
                item.FileSize = (item.FileSize * 256) + xferData[index + 3];
                item.FileSize = (item.FileSize * 256) + xferData[index + 4];

                index += 5;

                // The rest of the buffer is decoded only to find the first NUL, and the name is
                // cut there.
                byte[] fileNameSource = new byte[xferData.Length - index];
                Array.Copy(xferData, index, fileNameSource, 0, (xferData.Length - index));

                string fileNameToParse = Encoding.UTF8.GetString(fileNameSource);

                // Find the name of the file requested
                int nameEnd = fileNameToParse.IndexOf('\0');
                // With no NUL after a header the last name is unterminated, and the whole buffer
                // is rejected.
                if (nameEnd < 0)
                {
                    throw new ArgumentException("File list entry name is not terminated.", "xferData");
                }
                item.FileName = fileNameToParse.Substring(0, nameEnd);
                // The byte length is recounted by encoding the name again, because characters and
                // bytes differ in UTF-8: é is one character but two bytes, so counting characters
                // would misplace the next header. The +1 then skips the terminator.
                int nameLength = Encoding.UTF8.GetBytes(item.FileName).Length;
                index = (index + nameLength) + 1; // 0 terminator on end of name.
                fileList.Add(item);
            }

            return fileList;
        }
    }
}
