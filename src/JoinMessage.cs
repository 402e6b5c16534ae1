/*
 * Message types for the MVVM toolkit messenger: five carry a UdpClient as their value and one
 * carries a string. Separate classes let a recipient register for each kind on its own, even
 * though several share a payload type.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using System.Net.Sockets;

namespace D_Judge
{
	public class JoinMessage (UdpClient listener) : ValueChangedMessage<UdpClient>(listener) { }
	public class ReloadMessage (UdpClient listener) : ValueChangedMessage<UdpClient>(listener) { }
	public class ScoresMessage (UdpClient listener) : ValueChangedMessage<UdpClient>(listener) { }
	public class ConfirmMessage (UdpClient listener) : ValueChangedMessage<UdpClient>(listener) { }
	public class UpdateSettingsMessage (UdpClient listener) : ValueChangedMessage<UdpClient>(listener) { }
	public class SendItemMessage (string value) : ValueChangedMessage<string>(value) { }
}
