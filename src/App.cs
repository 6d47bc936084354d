using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

namespace easy_multicast_udp
{
	/// <summary>
	/// App.xaml の相互作用ロジック
	/// </summary>
	public partial class App : Application
	{
	}
}
