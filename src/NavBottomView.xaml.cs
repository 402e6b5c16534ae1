/*
 * Code-behind for a ContentView whose constructor only builds its XAML-declared layout through
 * InitializeComponent.
 */
using CommunityToolkit.Mvvm.Messaging;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Data.SqlTypes;
using Microsoft.Maui.Controls;

namespace D_Judge;

public partial class NavBottomView : ContentView
{
    public NavBottomView()
	{
        InitializeComponent();
    }

}
