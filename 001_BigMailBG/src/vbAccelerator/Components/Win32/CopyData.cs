using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;

namespace vbAccelerator.Components.Win32
{
	/// <summary>
	/// Passes objects between processes on named channels. The window whose handle is assigned
	/// receives: each channel it adds listens on 127.0.0.1 and publishes its port in a file
	/// named after the channel, and what arrives is raised as DataReceived on the window's
	/// thread. An instance with no handle only sends, to the window that published the channel.
	/// </summary>
	public class CopyData : NativeWindow
	{
		private CopyDataChannels channels;

		public event DataReceivedEventHandler DataReceived;

		public CopyData()
		{
			channels = new CopyDataChannels(this);
		}

		public CopyDataChannels Channels
		{
			get { return channels; }
		}

		/// <summary>
		/// Whether a window of another instance listens on the channel.
		/// </summary>
		public static bool Listening(string channelName)
		{
			try
			{
				new CopyDataChannel(new CopyData(), channelName).Send(null);
				return true;
			}
			catch
			{
				return false;
			}
		}

		internal void OnDataReceived(DataReceivedEventArgs e)
		{
			Control owner = Control.FromHandle(this.Handle);

			if (owner != null && DataReceived != null)
			{
				owner.BeginInvoke(DataReceived, new object[] { this, e });
			}
		}
	}

	/// <summary>
	/// The channels of a CopyData, by name.
	/// </summary>
	public class CopyDataChannels
	{
		private CopyData owner;
		private Hashtable channels = new Hashtable();

		internal CopyDataChannels(CopyData Owner)
		{
			owner = Owner;
		}

		public CopyDataChannel Add(string channelName)
		{
			CopyDataChannel channel = new CopyDataChannel(owner, channelName);
			channels[channelName] = channel;
			return channel;
		}

		public CopyDataChannel this[string channelName]
		{
			get { return (CopyDataChannel) channels[channelName]; }
		}
	}

	public class CopyDataChannel
	{
		private CopyData owner;
		private string channelName;
		private TcpListener listener;

		internal CopyDataChannel(CopyData Owner, string ChannelName)
		{
			owner = Owner;
			channelName = ChannelName;

			if (owner.Handle != IntPtr.Zero)
			{
				listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				File.WriteAllText(PortFile, ((IPEndPoint) listener.LocalEndpoint).Port.ToString());

				Thread listen = new Thread(new ThreadStart(Listen));
				listen.IsBackground = true;
				listen.Start();
			}
		}

		private string PortFile
		{
			get { return Path.Combine(Path.GetTempPath(), channelName + ".channel"); }
		}

		/// <summary>
		/// Sends a serializable object to the window that listens on this channel.
		/// </summary>
		public void Send(object data)
		{
			using (TcpClient client = new TcpClient("127.0.0.1", int.Parse(File.ReadAllText(PortFile))))
			{
				if (data != null)
				{
					new BinaryFormatter().Serialize(client.GetStream(), data);
				}
			}
		}

		private void Listen()
		{
			while (true)
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					try
					{
						// Listening connects with nothing to send
						object data = new BinaryFormatter().Deserialize(client.GetStream());
						owner.OnDataReceived(new DataReceivedEventArgs(channelName, data));
					}
					catch {}
				}
			}
		}
	}

	public class DataReceivedEventArgs : EventArgs
	{
		private string channelName;
		private object data;

		public DataReceivedEventArgs(string ChannelName, object Data)
		{
			channelName = ChannelName;
			data = Data;
		}

		public string ChannelName
		{
			get { return channelName; }
		}

		public object Data
		{
			get { return data; }
		}
	}
}
