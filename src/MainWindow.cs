/*
 * Measures UDP throughput in a WPF window. It either receives on a port, joining the multicast
 * group when the address is one, or sends 1024-byte packets at a chosen rate, and plots KB/s once
 * per 500 ms frame as columns in two scrolling bitmaps. connect resolves the address, opens the
 * UdpClient, resets the graphs and starts one background thread running recv_data or send_data.
 * That thread shares b_connected, udp, requestStopThread, graph_pos and max_speed with the UI
 * thread, and draws through the dispatcher in update_rx_graph or update_tx_graph. To stop, a
 * handler sets requestStopThread, polls until the loop clears it, and then disconnect closes the
 * socket and restores the buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using easy_multicast_udp.Properties;

namespace easy_multicast_udp
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow : Window
	{
		#region 定数、変数定義

		/// <summary>
		/// Width in pixels of each graph and the number of samples kept per direction, one pixel
		/// column per sample.
		/// </summary>
		const int GRAPH_WIDTH = 400;
		const int GRAPH_HEIGHT = 128;
		/// <summary>
		/// Length in milliseconds of one measuring frame; each frame yields one graph column.
		/// </summary>
		const int GRAPH_UPDATE_TIME = 500;

		// === 各種変数 ===
		bool b_connected;
		IPAddress[] local_ip;

		UdpClient udp;
		string remote_ip;

		int remotePort;
		/// <summary>
		/// Set to the group endpoint only when a multicast group is joined; EndReceive then
		/// overwrites it with each datagram's sender.
		/// </summary>
		IPEndPoint remoteEP;

		Thread th;
		/// <summary>
		/// Handshake flag: the UI sets it true to stop the loop, and the loop sets it back to false
		/// on exit, which the UI polls as the acknowledgement.
		/// </summary>
		volatile bool requestStopThread;

		/// <summary>
		/// Ring buffers of KB/s samples indexed by graph_pos, kept so every column can be redrawn
		/// when the scale grows.
		/// </summary>
		int[] rx_speed = new int[GRAPH_WIDTH];
		int[] tx_speed = new int[GRAPH_WIDTH];
		/// <summary>
		/// Target send rate in KB/s, derived from the slider value in MB/s times 1000.
		/// </summary>
		int required_tx_speed;
		/// <summary>
		/// Full-scale value of the graphs in KB/s; it starts at 1000 and only grows, in doubling
		/// steps up to 64000, until the next connect.
		/// </summary>
		int max_speed = 1000;

		RenderTargetBitmap bmp_rx_graph;
		RenderTargetBitmap bmp_tx_graph;

		DrawingVisual dv = new DrawingVisual();

		/// <summary>
		/// Shared by both directions; this works because connect refuses to start while
		/// b_connected, so only one loop advances it.
		/// </summary>
		int graph_pos;

		private int tabIndex;

		// === コンストラクタ ===
		public MainWindow()
		{
			InitializeComponent();

			// タブコントロールのイベント登録
			TabControl.SelectionChanged += tabControl_SelectionChanged;

			// === 通信モジュールを初期化 ===
			b_connected = false;
			tb_status.Text = "";

			// ローカルIPアドレス取得
			local_ip = Dns.GetHostAddresses(Dns.GetHostName());
			for (int i = 0; i < local_ip.Length; i++)
			{
				cb_localip.Items.Add(local_ip[i].ToString());
			}
			cb_localip.SelectedIndex = 1;

			// === 受信速度グラフの初期化 ===
			bmp_rx_graph = new RenderTargetBitmap(GRAPH_WIDTH, GRAPH_HEIGHT, 96, 96, PixelFormats.Default);
			bmp_tx_graph = new RenderTargetBitmap(GRAPH_WIDTH, GRAPH_HEIGHT, 96, 96, PixelFormats.Default);
			// Must follow creation of both bitmaps, because clear_graph renders into both.
			clear_graph();
			img_rx_graph.Source = bmp_rx_graph;
			img_tx_graph.Source = bmp_tx_graph;

			graph_pos = 0;
			for (int i = 0; i < GRAPH_WIDTH; i++)
			{
				rx_speed[i] = 0;
				tx_speed[i] = 0;
			}

			// 水平線を描く
			int w;
			int h;
			int stride;

			w = GRAPH_WIDTH;
			h = 1;
			// Indexed1 packs 8 pixels per byte, so a 400-pixel row needs 400 / 8 = 50 bytes; the
			// zeroed bytes select palette entry 0, Black.
			stride = w / 8;
			var pixels = new byte[h * stride];
			var palette = new BitmapPalette(new List<Color> { Colors.Black, Colors.White });

			var bmps = BitmapSource.Create(GRAPH_WIDTH, 1, 96, 96, PixelFormats.Indexed1, palette, pixels, stride);
			img_rx_hline.Source = bmps;
			img_tx_hline.Source = bmps;

			// 垂直線を描く
			w = 1;
			h = GRAPH_HEIGHT;
			// A one-pixel row still occupies a whole byte, so the 128-pixel column takes 128
			// bytes, all palette entry 0.
			stride = 1;
			var pixels2 = new byte[h * stride];
			var bmps2 = BitmapSource.Create(1, GRAPH_HEIGHT, 96, 96, PixelFormats.Indexed1, palette, pixels2, stride);
			img_rx_vline.Source = bmps2;
			img_tx_vline.Source = bmps2;
		}
		#endregion


		// タブが切り替わったとき
		private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			tabIndex = TabControl.SelectedIndex;
		}


		#region 通信モジュール及び通信グラフ制御モジュール

		/// <summary>
		/// Signature of the thread body that connect starts, recv_data or send_data.
		/// </summary>
		private delegate void void_func_delegate();

		// === 通信モジュール ===
		private void connect(void_func_delegate recv_func, string ip_addr, int port_no)
		{
			if (b_connected)
			{
				return;
			}

			// 接続情報を記憶
			remote_ip = ip_addr;
			remotePort = port_no;

			// アドレスを解決する。解決できなければ、ポートを開かずに戻る
			IPAddress[] arr;
			try
			{
				// Only the first resolved address is used from here on.
				arr = Dns.GetHostAddresses(ip_addr);
			}
			catch (Exception ex) when (ex is SocketException || ex is ArgumentException)
			{
				tb_status.Text = String.Format("アドレス {0} を解決できませんでした", ip_addr);
				return;
			}

			// UDP通信を開始
			try{
				// Binds the local port, in the address family of an IPv6 multicast group when the
				// address is one. A SocketException, for example when the port is already in use,
				// leaves b_connected false and starts no thread.
				udp = new UdpClient(remotePort, arr[0].IsIPv6Multicast ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
			}	
			catch (SocketException)
			{
				tb_status.Text = String.Format ("UDP ポート{0} に接続できませんでした", remotePort);
				return;
			}

			tb_status.Text = String.Format("UDP ポート {0} へ接続しました", remotePort);

			b_connected = true;

			// マルチキャストグループ登録
			byte[] octed = arr[0].GetAddressBytes();
			if (octed[0] >= 0xe0 && octed[0] <= 0xef || arr[0].IsIPv6Multicast)
			{
				udp.JoinMulticastGroup(arr[0], 50);
				remoteEP = new IPEndPoint(arr[0], remotePort);
				tb_status.Text = String.Format("マルチキャストグループ {0} へ参加しました", remoteEP.ToString());
			}

			// メニューのアイテムを変更
			btn_rx_connect.IsEnabled = false;
			btn_tx_connect.IsEnabled = false;
			btn_rx_disconnect.IsEnabled = true;
			btn_tx_disconnect.IsEnabled = true;

			// === 受信グラフ初期化 ===
			clear_graph();
			graph_pos = 0;
			for (int i = 0; i < GRAPH_WIDTH; i++)
			{
				rx_speed[i] = 0;
				tx_speed[i] = 0;
			}
			// Each connection starts again at the smallest scale, shown as 1MB/s.
			max_speed = 1000; // 1MB/sを表示最大値
			tb_rx_speed.Text = "1MB/s";
			tb_tx_speed.Text = "1MB/s";

			// UDP受信スレッドを開始

			requestStopThread = false;
			// requestStopThread is cleared first so that a true left over from an earlier stop
			// does not end the new loop at once.
			th = new Thread(new ThreadStart(recv_func));
			th.Priority = ThreadPriority.Highest;
			// A background thread does not keep the process alive after the window closes.
			th.IsBackground = true;
			th.Start();
			// Spins until the thread has started, so connect returns with the loop running.
			do{}
			while(!th.IsAlive);
		}

		// === 通信モジュール ===
		private void disconnect(string s)
		{
			// UDPを閉じる

			if (udp != null)
			{
				// マルチキャストグループから抜ける
				IPAddress [] arr = Dns.GetHostAddresses(remote_ip);
				// Repeats the multicast test from connect on a fresh resolution of remote_ip to
				// decide whether to leave the group.
				byte[] octed = arr[0].GetAddressBytes();
				if (octed[0] >= 0xe0 && octed[0] <= 0xef || arr[0].IsIPv6Multicast)
				{
					udp.DropMulticastGroup(arr[0]);
				}
				udp.Close();
			}

			// 接続解除済みフラグを立てる
			b_connected = false;

			// メニューのアイテムを変更
			btn_rx_connect.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
			{
				btn_rx_connect.IsEnabled = true;
				btn_tx_connect.IsEnabled = true;
				btn_rx_disconnect.IsEnabled = false;
				btn_tx_disconnect.IsEnabled = false;
				if (s != null)
				{
					tb_status.Text = s;
				}
			}));
		}

		// === 通信グラフ制御モジュール ===
		private void clear_graph()
		{
			// Paints both bitmaps white, so a rescale of either graph also blanks the other.
			SolidColorBrush scb = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
			DrawingVisual dv = new DrawingVisual();
			DrawingContext dc = dv.RenderOpen();
			dc.DrawRectangle(scb, null, new Rect(0.0, 0.0, GRAPH_WIDTH, GRAPH_HEIGHT)); //グラフの背景を描画する
			dc.Close();
			bmp_rx_graph.Render(dv);
			bmp_tx_graph.Render(dv);
		}

		// === 通信グラフ制御モジュール ===
		private void update_rx_graph(int speed, string s)
		{
			// The sample is stored before drawing, and graph_pos advances only after the
			// synchronous Invoke returns, so the lambda draws at the column just stored.
			rx_speed[graph_pos] = speed;

			// Dispatcherにガイドする処理
			tb_status.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
			{
				tb_status.Text = s;

				DrawingVisual dv = new DrawingVisual();
				DrawingContext dc = dv.RenderOpen();

				// Picks the smallest step above the new sample. For example, speed 5000 exceeds
				// 4000 and gives max_speed 8000, shown as "8MB/s". Every stored sample is then
				// redrawn at that scale.
				if (speed > max_speed)
				{
					if (speed > 32 * 1000)
					{
						max_speed = 64 * 1000;
						tb_rx_speed.Text = "64MB/s";
					}
					else if (speed > 16 * 1000)
					{
						max_speed = 32 * 1000;
						tb_rx_speed.Text = "32MB/s";
					}
					else if (speed > 8 * 1000)
					{
						max_speed = 16 * 1000;
						tb_rx_speed.Text = "16MB/s";
					}
					else if (speed > 4 * 1000)
					{
						max_speed = 8 * 1000;
						tb_rx_speed.Text = "8MB/s";
					}
					else if (speed > 2 * 1000)
					{
						max_speed = 4 * 1000;
						tb_rx_speed.Text = "4MB/s";
					}
					else if (speed > 1 * 1000)
					{
						max_speed = 2 * 1000;
						tb_rx_speed.Text = "2MB/s";
					}

					// グラフ全体を一度クリアしてから、全要素を書き直す
					clear_graph();

					// 縦線は全データポイントの高さを書く

					for (int i = 0; i < GRAPH_WIDTH; i++)
					{
						if (rx_speed[i] > 0)
						{
							Pen p4 = new Pen(new SolidColorBrush(Color.FromArgb(255, 128, 255, 128)), 1);
							// Integer pixel height: rx_speed 500 with max_speed 2000 gives 128 -
							// 64000 / 2000 = 96, a bar from y 96 to the bottom at 128.
							Point pp1 = new Point(i, GRAPH_HEIGHT - (rx_speed[i] * GRAPH_HEIGHT / max_speed));
							Point pp2 = new Point(i, GRAPH_HEIGHT);
							dc.DrawLine(p4, pp1, pp2);
							dc.DrawLine(p4, pp1, pp1);
						}
					}
				}
				else
				{
					// Without a rescale only the current column changes: a white line erases the
					// old bar, then the green bar is drawn.
					if (speed > 0)
					{
						// 現カラムをクリアして、加筆
						Pen p3 = new Pen(new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)), 1);
						Point p1 = new Point(graph_pos, 0);
						Point p2 = new Point(graph_pos, GRAPH_HEIGHT);
						dc.DrawLine(p3, p1, p2);

						Pen p4 = new Pen(new SolidColorBrush(Color.FromArgb(255, 128, 255, 128)), 1);
						// For example, speed 250 with max_speed 1000 gives 128 - 32000 / 1000 =
						// 96.
						p1.Y = GRAPH_HEIGHT - (speed * GRAPH_HEIGHT / max_speed);
						dc.DrawLine(p4, p1, p2);
						dc.DrawLine(p4, p1, p1);
					}
				}
				dc.Close();
				bmp_rx_graph.Render(dv);
			}));

			// グラフ座標をインクリメント
			if (++graph_pos >= GRAPH_WIDTH)
			{
				graph_pos = 0;
			}
		}

		// 受信が完了したとき、途中でキャンセルされたとき
		private void onReceiveCompleted(IAsyncResult receiving)
		{
			// 何もする必要はないです。
		}

		// === UDP受信スレッド ===
		private void recv_data()
		{
			// Caps each wait, so the loop checks the stop flag and the frame clock at least about
			// every 100 ms even when no datagram arrives.
			const int INTERVAL_TIMEOUT = 100;

			int SpeedCounter = 0;
			// TickCount is in milliseconds; later tests use differences such as curTC - nextTC >=
			// 0, which stay correct when the counter wraps.
			int lastTC = System.Environment.TickCount; // 前回の時刻
			int nextTC = lastTC + GRAPH_UPDATE_TIME; // 次の時刻
			IAsyncResult asyncresult = null; // 完了待ちの非同期受信
			while (!requestStopThread)
			{
				if (b_connected)
				{
					int readBytes = 0;

					if (udp != null)
					{
						TimeSpan timeout = TimeSpan.FromMilliseconds(INTERVAL_TIMEOUT);

						// Receiveの非同期 版。前回の受信が終わっていなければ、それを待ち続ける
						if (asyncresult == null)
						{
							ManualResetEvent receiving = new ManualResetEvent(false);
							// At most one receive is outstanding; it is kept across iterations
							// until it completes.
							asyncresult = udp.BeginReceive(
								this.onReceiveCompleted,	//非同期の場合の終了時コール
								receiving					//コールのパラメーター
								);
						}

						// 受信の完了を最大 INTERVAL_TIMEOUT 待つ。未完了でも、停止要求とグラフの更新を見に行く
						if (asyncresult.AsyncWaitHandle.WaitOne(timeout) || asyncresult.IsCompleted)
						{
							// 非同期受信の終了
							try
							{
								// 受信完了したデータを取得する。　※SocketError例外あり
								var bytes = udp.EndReceive(asyncresult, ref remoteEP);
								readBytes = bytes.Length;
							}
							catch (ObjectDisposedException)
							{
								// 受信中にソケットが閉じられた
								readBytes = 0;
							}
							((ManualResetEvent)asyncresult.AsyncState).Close();
							asyncresult = null;
						}
					}

					// Only datagram payload bytes are counted, not UDP or IP headers.
					SpeedCounter += readBytes;
					int curTC = System.Environment.TickCount;

					if (curTC - nextTC >= 0)
					{
						int curT = (curTC - lastTC);
						// Bytes divided by 1.024 × milliseconds gives KB/s with 1024-byte KB. For
						// example, 512000 bytes over 500 ms is 512000 / 512 = 1000.
						int speed = (int)((SpeedCounter) / (1.024 * curT));

						if (speed > 0)
						{
							update_rx_graph(speed, String.Format("受信:{0} KB/s", speed));

						}
						else
						{
							rx_speed[graph_pos] = 0; // 前周の値を残さない
							// グラフ座標をインクリメント
							if (++graph_pos >= GRAPH_WIDTH)
							{
								graph_pos = 0;
							}
						}
						// フレームの開始時刻を更新
						lastTC = nextTC;
						nextTC += GRAPH_UPDATE_TIME;

						SpeedCounter = 0;
					}
				}
				else
				{
					// 何もしないとスレッドがwhileループを回り塞がるので、時間稼ぎをひとつ入れる
					Thread.Sleep(100);
				}
			}
			// Clearing the flag is the acknowledgement that the stop handlers poll for.
			requestStopThread = false;
		}

		// === 通信モジュール ===
		private void btn_rx_connect_Click(object sender, RoutedEventArgs e)
		{
			ushort port_no;
			// TryParse into ushort rejects text outside 0 to 65535 before connect sees it.
			if (!ushort.TryParse(rx_port_no.Text, out port_no))
			{
				tb_status.Text = String.Format("ポート番号 {0} が正しくありません", rx_port_no.Text);
			}
			else if (!b_connected)
			{
				connect(new void_func_delegate(recv_data), rx_ip_addr.Text, port_no);
			}
		}

		// === 通信モジュール ===
		private void btn_rx_disconnect_Click(object sender, RoutedEventArgs e)
		{
			// UDP受信スレッドを停止
			requestStopThread = true;
			// Polls up to 1000 times with 1 ms sleeps, then disconnects whether or not the loop
			// has acknowledged.
			for (int i = 0; i < 1000; i++)
			{
				if (requestStopThread == false)
				{
					break; // 受信スレッドの停止完了
				}
				Thread.Sleep(1);
			}

			// 通信が切断されたこととして処理する
			disconnect("接続を切断しました");
		}
		#endregion

		#region 送受信パケット制御
		// === 通信グラフ制御モジュール ===
		private void update_tx_graph(int speed, string s)
		{
			// Same as update_rx_graph for the send direction, using tx_speed and a
			// half-transparent green, and sharing max_speed and graph_pos.
			tx_speed[graph_pos] = speed;
			
			// Dispatcherにガイドする処理
			tb_status.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
			{
				tb_status.Text = s;

				DrawingVisual dv = new DrawingVisual();
				DrawingContext dc = dv.RenderOpen();

				if (speed > max_speed)
				{
					if (speed > 32 * 1000)
					{
						max_speed = 64 * 1000; 
						tb_tx_speed.Text = "64MB/s";
					}
					else if (speed > 16 * 1000)
					{
						max_speed = 32 * 1000;
						tb_tx_speed.Text = "32MB/s";
					}
					else if (speed > 8 * 1000)
					{
						max_speed = 16 * 1000;
						tb_tx_speed.Text = "16MB/s";
					}
					else if (speed > 4 * 1000)
					{
						max_speed = 8 * 1000;
						tb_tx_speed.Text = "8MB/s";
					}
					else if (speed > 2 * 1000)
					{
						max_speed = 4 * 1000;
						tb_tx_speed.Text = "4MB/s";
					}
					else if (speed > 1 * 1000)
					{
						max_speed = 2 * 1000;
						tb_tx_speed.Text = "2MB/s";
					}

					// グラフ全体を一度クリアしてから、全要素を書き直す
					clear_graph();

					// 縦線は全データポイントの高さを書く
					for (int i = 0; i < GRAPH_WIDTH; i++)
					{
						if (tx_speed[i] > 0)
						{
							Pen p4 = new Pen(new SolidColorBrush(Color.FromArgb(128, 128, 255, 128)), 1);
							Point pp1 = new Point(i, GRAPH_HEIGHT - (tx_speed[i] * GRAPH_HEIGHT / max_speed));
							Point pp2 = new Point(i, GRAPH_HEIGHT);
							dc.DrawLine(p4, pp1, pp2);
							dc.DrawLine(p4, pp1, pp1);
						}
					}
				}
				else
				{
					if (speed > 0)
					{
						// 現カラムをクリアして、加筆
						Pen p3 = new Pen(new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)), 1);
						Point p1 = new Point(graph_pos, 0);
						Point p2 = new Point(graph_pos, GRAPH_HEIGHT);
						dc.DrawLine(p3, p1, p2);

						Pen p4 = new Pen(new SolidColorBrush(Color.FromArgb(128, 128, 255, 128)), 1);
						p1.Y = GRAPH_HEIGHT - (speed * GRAPH_HEIGHT / max_speed);
						dc.DrawLine(p4, p1, p2);
						dc.DrawLine(p4, p1, p1);
					}
				}
				dc.Close();
				bmp_tx_graph.Render(dv);
			}));

			// グラフ座標をインクリメント
			if (++graph_pos >= GRAPH_WIDTH)
			{
				graph_pos = 0;
			}
		}

		// === UDP送信スレッド ===
		private void send_data()
		{
			// === 送信メッセージ文字列設定 ===
			var send_buff = new byte[1024];
			// Fills the 1024-byte payload with the byte pattern 0 to 255, four times over.
			int SpeedCounter = 0;
			for (int i = 0; i < send_buff.Length; i++)
			{
				send_buff[i] = (byte)(i & 0xff);
			}
			int lastTC = System.Environment.TickCount; // 前回の時刻
			int nextTC = lastTC + GRAPH_UPDATE_TIME; // 次の時刻
			while (!requestStopThread)
			{
				if (b_connected)
				{
					int writeBytes = 0;
					int curTC = System.Environment.TickCount;
					// Milliseconds elapsed since the start of the current frame.
					int T = (curTC - lastTC);
					// Rate so far in the current frame in KB/s. A packet is sent only while this
					// is below required_tx_speed, so the send rate stays near the target. At the
					// very start of a frame T can be 0, and then nothing is sent.
					int current_tx_speed = (int)((SpeedCounter) / (1.024 * T));

					// With a target of 2000 KB/s, 204800 bytes after 100 ms gives 204800 / 102.4 =
					// 2000, so sending pauses until T grows. A target of 0 sends nothing.
					if (udp != null && T > 0 && current_tx_speed<required_tx_speed)
					{
						try
						{
							udp.Send(send_buff, send_buff.Length, remote_ip, remotePort);
							writeBytes = send_buff.Length;
						}
						catch (ObjectDisposedException)
						{
							writeBytes = 0;
						}
					}

					SpeedCounter += writeBytes;
					if (curTC - nextTC >= 0)
					{
						if (current_tx_speed > 0)
						{
							// The plotted rate was computed before this iteration's send, so the
							// frame's last packet is not included in it.
							update_tx_graph(current_tx_speed, string.Format("送信:{0} KB/s", current_tx_speed));
						}
						else
						{
							tx_speed[graph_pos] = 0; // 前周の値を残さない
							// グラフ座標をインクリメント
							if (++graph_pos >= GRAPH_WIDTH)
							{
								graph_pos = 0;
							}
						}
						// フレームの開始時刻を更新
						lastTC = nextTC;
						nextTC += GRAPH_UPDATE_TIME;

						SpeedCounter = 0;
					}
				}
				else
				{
					// 何もしないとスレッドがwhileループを回り塞がるので、時間稼ぎをひとつ入れる
					Thread.Sleep(100);
				}
			}
			// Acknowledges the stop request, as in recv_data.
			requestStopThread = false;
		}

		// === 通信モジュール ===
		private void btn_tx_connect_Click(object sender, RoutedEventArgs e)
		{
			ushort port_no;
			if (!ushort.TryParse(tx_port_no.Text, out port_no))
			{
				tb_status.Text = String.Format("ポート番号 {0} が正しくありません", tx_port_no.Text);
			}
			else if (!b_connected)
			{
				connect(new void_func_delegate(send_data), tx_ip_addr.Text, port_no);
			}
		}

		// === 通信モジュール ===
		private void btn_tx_disconnect_Click(object sender, RoutedEventArgs e)
		{
			// UDP送信スレッドを停止
			requestStopThread = true;
			for (int i = 0; i < 1000; i++)
			{
				if (requestStopThread == false)
				{
					break; // 送信スレッドの停止完了
				}
				Thread.Sleep(1);
			}

			// 切断した
			disconnect("接続を切断しました");
		}
		#endregion

		#region ユーザー応答ハンドル

		private void tbx_tx_speed_TextChanged(object sender, TextChangedEventArgs e)
		{
			double value;
			// Setting the slider raises Slider_tx_speed; the required speed is then taken from the
			// slider's value rather than from the text.
			if (double.TryParse(tbx_tx_speed.Text, out value))
			{
				slider_tx_speed.Value = value;
				required_tx_speed = (int)(slider_tx_speed.Value * 1000.0);
			}
		}

		private void Slider_tx_speed(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			double value;
			// 入力中の文字列が同じ値を表すなら書き換えない（"2." などの入力途中を残す）
			if (!double.TryParse(tbx_tx_speed.Text, out value) || value != slider_tx_speed.Value)
			{
				tbx_tx_speed.Text = slider_tx_speed.Value.ToString();
			}
			// Converts MB/s to KB/s, for example 2.5 to 2500, the unit that send_data compares
			// against.
			required_tx_speed = (int)(slider_tx_speed.Value * 1000.0);
		}

		#endregion

		// === 通信モジュール ===
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// UDP受信スレッドを停止
			requestStopThread = true;
			// Same stop handshake as the disconnect buttons.
			for (int i = 0; i < 1000; i++)
			{
				if (requestStopThread == false)
				{
					break; // 停止完了
				}
				Thread.Sleep(1);
			}

			// 接続中ならソケットを閉じる
			if (b_connected)
			{
				// A null message leaves the status text unchanged while the window closes.
				disconnect(null);
			}
		}
	}
}
