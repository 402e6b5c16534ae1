/*
 * Code-behind for a ContentView whose constructor only builds its XAML-declared layout through
 * InitializeComponent.
 */
using CommunityToolkit.Mvvm.Messaging;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using static Microsoft.Maui.ApplicationModel.Permissions;

namespace D_Judge;

public partial class NavTitleView : ContentView
{
    public NavTitleView()
	{
        InitializeComponent();
    }

}
