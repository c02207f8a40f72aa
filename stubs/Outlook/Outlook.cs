// Stand-in for Outlook's interop types (Outlook is a host program that is not available here).
// Only the members that Bigmail.dll calls, kept in memory, so a caller can make a mail that
// holds attachments and see what was done to it.
using System;
using System.Collections;
using System.IO;

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlAttachmentType
	{
		olByValue = 1
	}

	public enum OlEditorType
	{
		olEditorText = 1,
		olEditorHTML = 2
	}

	public class Application
	{
	}

	public class Inspector
	{
		public OlEditorType EditorType = OlEditorType.olEditorText;
	}

	public interface _Attachment
	{
		string FileName { get; }
		void Delete();
	}

	public interface _MailItem
	{
		Attachments Attachments { get; }
		string Body { get; set; }
		string HTMLBody { get; set; }
		Inspector GetInspector { get; }
		void Save();
	}

	public class Attachment : _Attachment
	{
		private Attachments parent;
		private string fileName;

		public Attachment(Attachments Parent, string Source, string DisplayName)
		{
			parent = Parent;
			fileName = DisplayName != null ? DisplayName : Path.GetFileName(Source);
		}

		public string FileName
		{
			get { return fileName; }
		}

		public void Delete()
		{
			parent.Remove(this);
		}
	}

	public class Attachments : IEnumerable
	{
		private ArrayList items = new ArrayList();

		public Attachment Add(object Source, object Type, object Position, object DisplayName)
		{
			Attachment attach = new Attachment(this, (string) Source, (string) DisplayName);
			items.Add(attach);
			return attach;
		}

		// Index is a 1-based position or a file name; null when there is no such attachment
		public Attachment Item(object Index)
		{
			if (Index is int)
			{
				return (Attachment) items[(int) Index - 1];
			}
			foreach (Attachment attach in items)
			{
				if (attach.FileName == (string) Index)
				{
					return attach;
				}
			}
			return null;
		}

		internal void Remove(Attachment attach)
		{
			items.Remove(attach);
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}

	public class MailItem : _MailItem
	{
		private Attachments attachments = new Attachments();
		private Inspector inspector = new Inspector();

		public string Body { get; set; }
		public string HTMLBody { get; set; }
		public bool Saved;

		public Attachments Attachments
		{
			get { return attachments; }
		}

		public Inspector GetInspector
		{
			get { return inspector; }
		}

		public void Save()
		{
			Saved = true;
		}
	}
}
