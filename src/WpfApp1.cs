/*
 * Lists TCP connections: a button click calls netstat, which reads rows from netstatNET, joins
 * each row into one text line and shows the result in textBox1.
 */
using System.Windows;
using System.Windows.Controls;
using netstatNET;

namespace WpfApp1
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    { }
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            netstat();
        }

        private void netstat()
        {
            netstatNET.netstatNET net;
            netstatNET.statTCPROW_NET[] tcptable;
  
            string st = "";


            net = new netstatNET.netstatNET();
            tcptable = net.getstat_tcp();
            // The row count is read from the size field of the first element, so the array must
            // hold at least one row.
            for (int i = 0; i < tcptable[0].size; i++)
            {
                // Each row becomes seven space-separated fields ending in CRLF.
                st = st + tcptable[i].LocalAddr + " " + tcptable[i].LocalPort.ToString() + " " + tcptable[i].RemoteAddr + " " + tcptable[i].RemotePort.ToString() + " " + tcptable[i].PID.ToString() + " " + tcptable[i].ProcessName + " " + tcptable[i].Statestr + "\r\n";
            }

            // Disposed only after every row is copied into the string.
            net.Dispose();
            this.textBox1.Text = st;
        }
    }
}
