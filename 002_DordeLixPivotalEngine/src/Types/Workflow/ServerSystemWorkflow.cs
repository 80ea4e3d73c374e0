/*
 * Holds a server workflow's Id, names and comments together with its XAML in GZip-compressed form,
 * and decompresses that XAML into a UTF-8 string each time Xaml is read.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;

namespace DordeLix.Pivotal.Engine.Types.Workflow
{
	public class ServerSystemWorkflow
	{
		private ServerSystemWorkflow()
		{
		}

		internal ServerSystemWorkflow(Id id, string name, string displayName, string displayNameStringName, string comments, byte[] compressedXaml)
		{
			this.Id = id;
			this.Name = name;
			this.DisplayName = displayName;
			this.DisplayNameStringName = displayNameStringName;
			this.Comments = comments;
			m_compressedXaml = compressedXaml;
		}

		public Id Id
		{
			get;
			private set;
		}

		public string Name
		{
			get;
			private set;
		}

		internal string DisplayName
		{
			get;
			private set;
		}

		internal string DisplayNameStringName
		{
			get;
			private set;
		}

		internal string Comments
		{
			get;
			private set;
		}

		public string Xaml
		{
			get
			{
				string xaml = string.Empty;
				// A null or empty byte array yields an empty string without touching GZip.
				if (m_compressedXaml != null && m_compressedXaml.Length > 0)
				{
					MemoryStream compressedStream = null;
					try
					{
						compressedStream = new MemoryStream(m_compressedXaml);
						using (GZipStream decompressionStream = new GZipStream(compressedStream, CompressionMode.Decompress))
						{
							// If the GZipStream is created successfully, the MemoryStream is "owned" by the GZipStream.
							compressedStream = null;

							// The doubled length is only a starting capacity and the stream grows
							// as needed, so a 1,000-byte input starts with a 2,000-byte buffer.
							using (MemoryStream decompressedStream = new MemoryStream(m_compressedXaml.Length * 2))
							{
								decompressionStream.CopyTo(decompressedStream);
								byte[] xamlBytes = decompressedStream.ToArray();
								xaml = Encoding.UTF8.GetString(xamlBytes);
							}
						}
					}
					finally
					{
						// This is non-null only if the GZipStream constructor failed, so the
						// memory stream is disposed once and never twice.
						if (compressedStream != null)
						{
							compressedStream.Dispose();
						}
					}
				}
				return xaml;
			}
		}
		private byte[] m_compressedXaml;
	}
}
