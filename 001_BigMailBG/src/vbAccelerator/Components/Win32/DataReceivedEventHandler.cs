/*
 * Delegate type for handlers that receive DataReceivedEventArgs from a sender.
 */
namespace vbAccelerator.Components.Win32
{
	public delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);
}
