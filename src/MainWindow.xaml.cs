/*
 * Runs a tray window that reads processor and graphics sensors once a second, charts temperature
 * and load, and streams a status frame to every matching USB serial device. Window_Loaded restores
 * the saved settings, fills the controls, opens the hardware monitor and starts two endless
 * threads. guiUpdate refreshes the shared sensor fields, the text, the bars and the chart. Work
 * finds devices through Connect_Dev and writes frames built from those same fields. A port counts
 * as a device only after a handshake that serialPort1_DataReceived checks. Settings sit in
 * System_Data and SaveConfig writes them whenever a control changes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LibreHardwareMonitor;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using preprocess.CommonClass;

namespace FanCondrol
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private System.Threading.Timer sysTime;
        /// <summary>
        /// Its handler advances the shared progress value by 0.01 per tick. The constructor calls
        /// Start and then clears Enabled, so the timer stays stopped until something sets Enabled
        /// again.
        /// </summary>
        private System.Timers.Timer monitTimer;
        /// <summary>
        /// Runs only while display mode index 2 is selected. Each tick flips dis_select, so the
        /// mode byte that Work sends alternates between the values used for modes 0 and 1, at the
        /// chosen switch interval.
        /// </summary>
        private System.Timers.Timer dispSwitchTimer;
        /// <summary>
        /// Refreshes the connected-device count label once a second, in the language stored in
        /// System_Data[0].
        /// </summary>
        private System.Timers.Timer infoTimer;
        /// <summary>
        /// The same instance as the window resource "sni". guiUpdate sets it to the CPU load as a
        /// fraction from 0 to 1.
        /// </summary>
        private ProgressBarBinding progbar;
        private bool isDragging;
        private const int ProductVer = 0;
        private const int ProductVer_User = 0;
        private const int ProductVer_Producter = 1;
        private const int Customer_None = 0;
        private const int Customer_Zalvolia = 1;
        private int Test_Status;
        private const uint Debug = 1u;
        /// <summary>
        /// Port names from the most recent device query. Port_cnt keeps the count from the last
        /// scan, and Work compares a fresh query against it to notice devices being plugged in or
        /// removed.
        /// </summary>
        private string[] ArrayPort;
        private int Port_cnt;
        private int ScanPort_Point;
        /// <summary>
        /// Number of ports that passed the handshake, and the index of the next free PortName slot.
        /// When it is 0, Work rescans. Only the first four entries are driven, through serialPort1
        /// to serialPort4.
        /// </summary>
        private int PortName_cnt;
        private long time_cnt;
        /// <summary>
        /// Mode bits for byte 2 of the frame: 0x40 or 0x80. It starts at 0, and Window_Loaded flips
        /// it to 0x40 before anything is sent.
        /// </summary>
        private byte dis_select;
        /// <summary>
        /// The sensor values below are written by the guiUpdate thread and read by the Work thread
        /// on every cycle. Each reading is cast to int before it is stored, so the floats always
        /// hold whole numbers.
        /// </summary>
        private float CPU_Info_Temp;
        private float CPU_Info_Load;
        private float CPU_Fan_RPM;
        private float CPU_Info_CLK;
        private float CPU_Info_Power;
        /// <summary>
        /// These found-flags are cleared at the start of every guiUpdate pass. The fan and GPU
        /// flags stop the search at the first usable sensor.
        /// </summary>
        private int cpu_temp_get_flag;
        private int cpu_load_get_flag;
        private int cpu_fan_get_flag;
        private int cpu_clk_get_flag;
        private int cpu_power_get_flag;
        /// <summary>
        /// Toggles between 0 and 1 on each frame, which alternates send_len between 7 and 13.
        /// </summary>
        private int data_send_flag;
        private int gpu_temp_get_flag;
        private float GPU_Info_Temp;
        private const string QuickName = "WELTERIA_DisInfo";
        private const int form1_width = 550;
        private const int form1_height = 600;
        private int PBwidth;
        private int PBheight;
        /// <summary>
        /// Number of valid points in wave_temp and wave_usage. Once the chart is full it stays at
        /// 71: points 0 to 70, which makes 70 segments of 6 px across the 420 px image.
        /// </summary>
        private int wave_point;
        private int wave_comp;
        private const float sampleFrequencyMillis = 1000f;
        protected System.Diagnostics.PerformanceCounter counter;
        protected float lastSample;
        protected DateTime lastSampleTime;
        private System.Windows.Controls.Image map;
        private System.ComponentModel.IContainer components;
        private System.IO.Ports.SerialPort serialPort1;
        private System.IO.Ports.SerialPort serialPort2;
        private System.IO.Ports.SerialPort serialPort3;
        private System.IO.Ports.SerialPort serialPort4;
        /// <summary>
        /// Counts frame writes since the device last sent anything other than a 16-byte handshake
        /// reply. serialPort1_DataReceived resets it, and passing the limit in Work forces a
        /// rescan.
        /// </summary>
        private int sentCnt;
        private System.Threading.Thread guiThread;
        private System.Threading.Thread workThread;
        /// <summary>
        /// Created in Window_Loaded before the Work thread starts, because Connect_Dev and Work
        /// call it straight away.
        /// </summary>
        private USB_info usbInfo;
        /// <summary>
        /// 0 shows and sends Celsius, 1 converts both to Fahrenheit. The value itself is sent in
        /// byte 11 of the frame.
        /// </summary>
        private int tempType;
        private int timecnt;
        /// <summary>
        /// Set to 1 by serialPort1_DataReceived when a reply validates. monitCommand polls it so
        /// that Connect_Dev can move to the next port.
        /// </summary>
        private byte revflag;
        /// <summary>
        /// While this is 0, the combo-box handlers neither save nor retime dispSwitchTimer. It is
        /// held at 0 while ChangeLanguage clears and refills the items, which raises selection
        /// events.
        /// </summary>
        private int winloadflag;
        private bool changeLanguageflag;
        private string softversion = "V2.0";
        private int Customer = Customer_Zalvolia;
        /// <summary>
        /// Slot 0 holds the language ("Chinese" or anything else for English). Slot 1 holds the
        /// display mode index, slot 2 the switch-time index, and slot 7 the autostart state as
        /// "True" or "False".
        /// </summary>
        private string[] System_Data = new string[100];
        /// <summary>
        /// Names of ports that passed the handshake, in the order they answered. Work sends to
        /// PortName[0] through PortName[3].
        /// </summary>
        private string[] PortName = new string[100];
        /// <summary>
        /// Decoded handshake reply: bytes 0–11 un-XORed with the 4-byte key, and bytes 12–15
        /// holding the key itself.
        /// </summary>
        private byte[] rx_data = new byte[20];
        /// <summary>
        /// Used by Connect_Dev for the 4-byte handshake and by Work for the status frame, so its
        /// first bytes are overwritten by whichever ran last.
        /// </summary>
        private byte[] tx_data = new byte[20];
        /// <summary>
        /// Reference bytes that the decoded reply must match. Filled in Window_Loaded, and only
        /// indices 0–10 are compared.
        /// </summary>
        private byte[] Signal = new byte[20];
        /// <summary>
        /// Low four bytes of the tick count sent as the handshake challenge. A valid reply must
        /// carry these same bytes back at offsets 12–15.
        /// </summary>
        private byte[] time_byte = new byte[8];
        private float[] CPU_Temp = new float[2];
        private float[] CPU_Load = new float[2];
        private float[] CPU_FanRPM = new float[2];
        private Computer myComputer = new Computer();
        private UpdateVisitor updateVisitor = new UpdateVisitor();
        /// <summary>
        /// Ring-like history for the chart. Each new sample goes in at wave_point, and once the
        /// chart is full the older points shift left by one per second.
        /// </summary>
        private int[] wave_temp = new int[100];
        private int[] wave_usage = new int[100];
        protected object syncLock = new object();

        public MainWindow()
        {
            InitializeComponent();

            // A System.Timers.Timer raises Elapsed on a thread-pool thread. Handlers that touch
            // controls therefore go through Dispatcher.
            monitTimer = new System.Timers.Timer();
            monitTimer.Elapsed += new System.Timers.ElapsedEventHandler(monitTimer_Elapsed);
            monitTimer.Interval = 50;
            monitTimer.Start();
            monitTimer.Enabled = false;

            dispSwitchTimer = new System.Timers.Timer();
            dispSwitchTimer.Elapsed += new System.Timers.ElapsedEventHandler(dispSwitchTimer_Elapsed);
            dispSwitchTimer.Interval = 500;
            dispSwitchTimer.Enabled = false;

            // Setting both Start and Enabled leaves the timer running from construction onward.
            // Its handler reads PortName_cnt, which the Work thread updates.
            infoTimer = new System.Timers.Timer();
            infoTimer.Elapsed += new System.Timers.ElapsedEventHandler(infoUpdate_Elapsed);
            infoTimer.Interval = 1000;
            infoTimer.Start();
            infoTimer.Enabled = true;

            changeLanguageflag = true;
            // FindResource throws if the key is missing. The cast yields null if the resource has
            // another type, and the next line would then fail.
            progbar = this.FindResource("sni") as ProgressBarBinding;
            progbar.BarBindingVal = 1.0f;

            // DragMove blocks until the button is released. It lets the borderless window, which
            // has WindowStyle None, be moved by dragging anywhere on it.
            this.MouseLeftButtonDown += (s, e) =>
            {
                isDragging = true;
                this.DragMove();
            };
            this.MouseLeftButtonUp += (s, e) =>
            {
                isDragging = false;
            };
            // DragMove throws InvalidOperationException when the left button is not pressed. The
            // empty catch swallows that case when a stale isDragging is still set.
            this.MouseMove += (s, e) =>
            {
                try
                {
                    if (isDragging)
                    {
                        this.DragMove();
                    }
                }
                catch { }
            };

            // Only serialPort1 gets a DataReceived handler, because only it performs the
            // handshake. serialPort2 to serialPort4 are write-only targets for the second to
            // fourth device.
            serialPort1 = new System.IO.Ports.SerialPort();
            serialPort1.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(serialPort1_DataReceived);
            serialPort2 = new System.IO.Ports.SerialPort();
            serialPort3 = new System.IO.Ports.SerialPort();
            serialPort4 = new System.IO.Ports.SerialPort();
        }

         void dispSwitchTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Alternates on every tick, for example 0x40 → 0x80 → 0x40. Combined with a 10 s
            // interval, each value is sent for 10 s at a time.
            if (dis_select == 0x40)
                dis_select = 0x80;
            else
                dis_select = 0x40;
        }

        private void infoUpdate_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // BeginInvoke queues the label update on the UI thread without blocking the timer
            // thread. The count is read when the action runs, not when it was queued.
            this.Dispatcher.BeginInvoke(new Action(() => {
            if(System_Data[0]=="Chinese")
            {
                this.lb_connectNum.Text = "连接设备数量: "+PortName_cnt.ToString();
            }
            else
            {
                  this.lb_connectNum.Text = "DeviceConnect: "+PortName_cnt.ToString();
            }
           }));
        }

        void monitTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Produces a sawtooth: once the value has passed 1.0 it restarts at 0, then adds 0.01.
            // With 50 ms ticks, one sweep takes about 5 s.
            if (this.progbar.BarBindingVal > 1.0f)
            {
                this.progbar.BarBindingVal = 0;
            }
            this.progbar.BarBindingVal += 0.01f;
        }

        void ComboBox_DropDownOpened(object sender, EventArgs e)
        {

        }

        void cmb_dispenseSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores events raised while ChangeLanguage refills the items (Clear sets
            // SelectedIndex to -1) or while Window_Loaded sets up the controls. This keeps those
            // transient indices from being saved.
            if (winloadflag == 1)
            {
                // Index 2 is the combined mode, which needs dispSwitchTimer to alternate
                // dis_select.
                // Indices 0 and 1 send a fixed mode byte, so the timer is stopped.
                if (this.cmb_dispenseSelect.SelectedIndex == 2)
                    this.dispSwitchTimer.Enabled = true;
                else
                    this.dispSwitchTimer.Enabled = false;

                System_Data[1] = this.cmb_dispenseSelect.SelectedIndex.ToString();
                SaveConfig();
            }
        }

        void cmb_time_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
           if(winloadflag == 1)
           {
               // getTimeSelect returns 5 to 60 seconds. Times 1000 this gives milliseconds; for
               // example index 3 → 20 → 20000 ms.
               this.dispSwitchTimer.Interval = this.getTimeSelect()*1000;    
               System_Data[2] = this.cmb_timeSelect.SelectedIndex.ToString();
               SaveConfig();
           }
        }

        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled so the window only hides and the tray icon keeps the app alive.
            // Quitting goes through MenuItem_exit_Click.
            e.Cancel = true;
            this.Hide();

        }

        void minimanWindowButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;

        }

        void CloseWindowButton_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();

        }

        /// <summary>
        /// Maps the time combo index to seconds. Any index outside 0–8, including -1 when nothing
        /// is selected, gives 10. The lists filled by ChangeLanguage follow the same order.
        /// </summary>
        int getTimeSelect()
        {
            int seconds = 0;
            try
            {
                switch (this.cmb_timeSelect.SelectedIndex)
                {
                    case 0: seconds = 5; break;
                    case 1: seconds = 10; break;
                    case 2: seconds = 15; break;
                    case 3: seconds = 20; break;
                    case 4: seconds = 25; break;
                    case 5: seconds = 30; break;
                    case 6: seconds = 40; break;
                    case 7: seconds = 50; break;
                    case 8: seconds = 60; break;

                    default: seconds = 10; break;
                }
            }
            catch
            {
                seconds = 10;
            }
            return seconds;
        }
        /// <summary>
        /// Same mapping as the parameterless overload, but it takes the index directly.
        /// Window_Loaded can then compute the interval from the saved value.
        /// </summary>
        int getTimeSelect(int index)
        {
            int seconds = 0;
            try
            {
                switch (index)
                {
                    case 0: seconds = 5; break;
                    case 1: seconds = 10; break;
                    case 2: seconds = 15; break;
                    case 3: seconds = 20; break;
                    case 4: seconds = 25; break;
                    case 5: seconds = 30; break;
                    case 6: seconds = 40; break;
                    case 7: seconds = 50; break;
                    case 8: seconds = 60; break;

                    default: seconds = 10; break;
                }
            }
            catch
            {
                seconds = 10;
            }
            return seconds;

        }

        /// <summary>
        /// Flag 0 selects Chinese labels and any other value selects English. Both combo boxes are
        /// cleared and refilled, and their selection is restored from System_Data. Callers hold
        /// winloadflag at 0 so the resulting selection events do not save.
        /// </summary>
        void ChangeLanguage(UInt32 flag)
        {
            if (flag == 0)
            {
                this.noty_exit.Header = "退出";
                this.strip_laguageSelct.Header = "语言Language";
                this.subitem_seltct_cn.Header = "简体中文";
                this.subitem_seltct_en.Header = "English";
                this.cmb_timeSelect.Items.Clear();
                this.cmb_timeSelect.Items.Add("5秒");
                this.cmb_timeSelect.Items.Add("10秒");
                this.cmb_timeSelect.Items.Add("15秒");
                this.cmb_timeSelect.Items.Add("20秒");
                this.cmb_timeSelect.Items.Add("25秒");
                this.cmb_timeSelect.Items.Add("30秒");
                this.cmb_timeSelect.Items.Add("40秒");
                this.cmb_timeSelect.Items.Add("50秒");
                this.cmb_timeSelect.Items.Add("60秒");
                // Convert.ToInt32 turns a null string into 0, so a missing setting selects the
                // first entry. A non-numeric string throws FormatException here.
                this.cmb_timeSelect.SelectedIndex = Convert.ToInt32(System_Data[2]);
                this.cmb_dispenseSelect.Items.Clear();
                this.cmb_dispenseSelect.Items.Add("CPU温度");
                this.cmb_dispenseSelect.Items.Add("CPU功率");
                this.cmb_dispenseSelect.Items.Add("CPU温度+功率");
                this.cmb_dispenseSelect.SelectedIndex = Convert.ToInt32(System_Data[1]);
                this.lb_cpuUsege.Text = "CPU使用率";
                this.txb_cpuClkIndic.Text = "CPU时钟";
                this.txb_cpuPowrIndic.Text = "CPU功率";
                this.txb_swtime.Text = "切换时间";
                this.txb_dipsContent.Text = "显示内容";
                this.cxb_autoStart.Content = "开机启动";
                this.txb_connetDeviceIndi.Text = "连接设备: ";
                this.txb_title.Text = "CPU风冷散热器Dislnfo " + softversion;
                this.txb_grouptitle.Text = "设置";
            }
            else
            {
                this.noty_exit.Header = "Exit";
                this.strip_laguageSelct.Header = "Language语言";
                this.subitem_seltct_cn.Header = "Simplified Chinese";
                this.subitem_seltct_en.Header = "English";
                this.cmb_timeSelect.Items.Clear();
                this.cmb_timeSelect.Items.Add("5 Sec");
                this.cmb_timeSelect.Items.Add("10 Sec");
                this.cmb_timeSelect.Items.Add("15 Sec");
                this.cmb_timeSelect.Items.Add("20 Sec");
                this.cmb_timeSelect.Items.Add("25 Sec");
                this.cmb_timeSelect.Items.Add("30 Sec");
                this.cmb_timeSelect.Items.Add("40 Sec");
                this.cmb_timeSelect.Items.Add("50 Sec");
                this.cmb_timeSelect.Items.Add("60 Sec");
                this.cmb_timeSelect.SelectedIndex = Convert.ToInt32(System_Data[2]);
                this.cmb_dispenseSelect.Items.Clear();
                this.cmb_dispenseSelect.Items.Add("CPU Temp");
                this.cmb_dispenseSelect.Items.Add("CPU Power");
                this.cmb_dispenseSelect.Items.Add("CPU Temp and Power");
                this.cmb_dispenseSelect.SelectedIndex = Convert.ToInt32(System_Data[1]);
                this.lb_cpuUsege.Text = "CPU Usage";
                this.txb_cpuClkIndic.Text = "CPU Clock";
                this.txb_swtime.Text = "Switch Time";
                this.txb_cpuPowrIndic.Text = "CPU Power";
                this.txb_dipsContent.Text = "DisplaySelect";
                this.cxb_autoStart.Content = "Luanch at windows startup";
                this.txb_connetDeviceIndi.Text = "Connect Device: ";
                this.txb_title.Text = "CPU Fan Cooled Dislnfo " + softversion;
                this.txb_grouptitle.Text = "Setup";
            }
        }

        /// <summary>
        /// Rebuilds the list of verified devices from scratch. It closes all four ports, queries
        /// the ports matching the two IDs, and tries the handshake on each in turn through
        /// serialPort1. serialPort1_DataReceived appends each port that answers correctly to
        /// PortName and raises PortName_cnt.
        /// </summary>
        void Connect_Dev()
        {
            // Reset first, so a port that stops answering drops out. Work also sees 0 until the
            // scan finds something.
            PortName_cnt = 0;
          
         
            // Invoke, not BeginInvoke, so the device label is cleared before any successful reply
            // sets it again from the receive thread.
            this.Dispatcher.Invoke(new Action(() => {
                this.txb_connectDevice.Text = "";
            }));

            try
            {
                if (serialPort1.IsOpen == true)
                {
                    serialPort1.Close();
                }
            }
            catch { }
            try
            {
                if (serialPort2.IsOpen == true)
                {
                    serialPort2.Close();
                }
            }
            catch { }
            try
            {
                if (serialPort3.IsOpen == true)
                {
                    serialPort3.Close();
                }
            }
            catch { }
            try
            {
                if (serialPort4.IsOpen == true)
                {
                    serialPort4.Close();
                }
            }
            catch { }

            // The returned names become the candidate ports. Their count is kept in Port_cnt, and
            // Work compares it against later queries to decide when to rescan.
            ArrayPort = usbInfo.GetCOMFromPIDVID(0x1A86, 0x5722);
            Port_cnt = ArrayPort.Length;
            ScanPort_Point = 0;
            // Starts the send counter fresh so a new scan is not cut short by writes counted
            // against an earlier device set.
            sentCnt = 0;
            while (true)
            {
                if (ScanPort_Point >= Port_cnt)
                    break;

                // An exception on any port, such as a failure to open a port in use, skips that
                // port; the scan goes on with the ports listed after it.
                try
                {
                    try
                    {
                        if (serialPort1.IsOpen == true)
                        {
                            serialPort1.Close();
                        }
                    }
                    catch { }
                    serialPort1.PortName = ArrayPort[ScanPort_Point];
                    serialPort1.Open();

                    // Only the low 32 bits of the tick count are used. Example: ticks ending in
                    // 0x…A1B2C3D4 give time_byte = D4, C3, B2, A1.
                    time_cnt = DateTime.Now.Ticks;
                    time_byte[0] = (byte)((time_cnt) & 0xff);
                    time_byte[1] = (byte)((time_cnt >> 8) & 0xff);
                    time_byte[2] = (byte)((time_cnt >> 16) & 0xff);
                    time_byte[3] = (byte)((time_cnt >> 24) & 0xff);

                    for (int i = 0; i < 4; i++)
                    {
                        tx_data[i] = time_byte[i];
                    }

                      // Cleared before the write so that only a reply to this challenge can set
                      // it.
                      revflag  = 0;
                    this.serialPort1.Write(tx_data, 0, 4);
                    // Waits up to 200 ms for the handshake. The loop then moves on whether or not
                    // the port answered, and PortName_cnt records which ports did.
                    monitCommand(ref revflag, 200);
                }

                catch
                {
                    ScanPort_Point = ScanPort_Point + 1;
                    continue;
                }
                ScanPort_Point = ScanPort_Point + 1;


            }
        }

        /// <summary>
        /// Busy-waits on the referenced flag. It returns 0 as soon as the flag is non-zero, or 1
        /// once timeOut milliseconds have passed since the call started.
        /// </summary>
        byte monitCommand(ref byte flag, int timeOut)
        {
            DateTime time_out = System.DateTime.Now;
            while (true)
            {
                if (flag != 0)
                {
                    return 0;//连接成功
                }

                if (System.DateTime.Now.Subtract(time_out).TotalMilliseconds >= timeOut)
                {
                    return 1;
                }


            }

        }
        /// <summary>
        /// Runs on a serial-port worker thread. A read of exactly 16 bytes is treated as a
        /// handshake reply. Any other length is drained, up to 20 bytes, and counts as a sign of
        /// life that resets sentCnt.
        /// </summary>
        void serialPort1_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            try
            {
                int ReceLen = serialPort1.BytesToRead;
                // A reply split across two events arrives with a length other than 16, so it falls
                // into the drain branch and is not accepted as a handshake.
                if (ReceLen == 16)
                {
                    byte[] res_data = new byte[20];
                    serialPort1.Read(res_data, 0, ReceLen);
                    //解密
                    for (int i = 0; i < 4; i++)
                    {
                        rx_data[i] = (byte)(res_data[i] ^ res_data[12 + i]);
                        rx_data[4 + i] = (byte)(res_data[4 + i] ^ res_data[12 + i]);
                        rx_data[8 + i] = (byte)(res_data[8 + i] ^ res_data[12 + i]);
                        rx_data[12 + i] = res_data[12 + i];
                    }
                    // Only indices 0–10 are compared, so reply byte 11 may differ from Signal[11]
                    // and still pass.
                    for (int sc = 0; sc < 11; sc++)
                    {
                        if (rx_data[sc] != Signal[sc])
                        {
                            return;
                        }
                    }

                    // The key must equal the challenge sent by Connect_Dev. A reply left over from
                    // an earlier scan therefore fails.
                    for (int sc = 0; sc < 4; sc++)
                    {
                        if (rx_data[12 + sc] != time_byte[sc])
                        {
                            return;
                        }
                    }




                    // Stores the port that is currently open on serialPort1. PortName has 100
                    // slots, while Work drives only the first four.
                    PortName[PortName_cnt] = serialPort1.PortName;
                    PortName_cnt++;
                    revflag = 1;
                    // Invoke blocks this serial thread until the UI shows the machine name in
                    // orange as the connected-device text.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.txb_connectDevice.Text = System.Environment.MachineName;
                        this.txb_connectDevice.Foreground = new SolidColorBrush(Color.FromRgb(255,146, 36));
                    }));
                }
                else
                {
                    // Caps the read at 20 bytes to match the buffer size; any remaining bytes
                    // trigger another event.
                    if (ReceLen > 20)
                        ReceLen = 20;
                    serialPort1.Read(new byte[20], 0, ReceLen);
                    sentCnt = 0;
                } 
            }
            catch
            {
                return;
            }

        }

        /// <summary>
        /// Startup order matters. The settings load before the controls are filled, usbInfo exists
        /// before the Work thread starts, and winloadflag becomes 1 last, so the setup's own
        /// selection changes are not treated as user edits.
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            changeLanguageflag = true;

            // Setting the RealTime class normally needs administrator rights. Without them Windows
            // grants a lower class.
            // 设置进程优先级
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.RealTime;


            Signal[0] = 0x31;//1
            Signal[1] = 0x38;//8
            Signal[2] = 0x31;//1
            Signal[3] = 0x34;//4
            Signal[4] = 0x32;//2
            Signal[5] = 0x36;//6
            Signal[6] = 0x31;//1
            Signal[7] = 0x31;//1
            Signal[8] = 0x39;//9

            Signal[9] = 0x38;//8
            Signal[10] = 0x38;//8
            Signal[11] = 0x31;//1

            Signal[12] = 0x31;//1
            Signal[13] = 0x31;

            // dis_select starts at 0, so this always sets it to 0x40 here.
            if (dis_select == 0x40)
                dis_select = 0x80;
            else
                dis_select = 0x40;


            LoadConfig();

            // Data_to_ctr already calls ChangeLanguage. The second call below repeats it with the
            // same flag.
            Data_to_ctr();
            UInt32 lang_flag = 0;
            if (System_Data[0] == "Chinese")
            {
                lang_flag = 0;
            }
            else
            {
                lang_flag = 1;
            }
            ChangeLanguage(lang_flag);

            cxb_autoStart.IsChecked = (System_Data[7] == "True");
            // Brings the registry Run entry in line with the saved setting at every start. It also
            // rewrites the entry if the executable path has changed.
            SetMeStart(System_Data[7] == "True");

            int c_combox = 0;
            try
            {
                c_combox = Convert.ToInt32(System_Data[1]);
                // Negative or unreadable saved indices fall back to 0, the temperature mode.
                if (c_combox < 0)
                    c_combox = 0;
            }
            catch
            {
                c_combox = 0;
            }


            this.cmb_dispenseSelect.SelectedIndex = c_combox;
            int c_time = 1;
            try
            {
                // Falls back to index 1, which is 10 s, when the saved value is negative or
                // unreadable.
                c_time = Convert.ToInt32(System_Data[2]);
                if (c_time < 0)
                    c_time = 1;
            }
            catch
            {
                c_time = 1;
            }

            this.cmb_timeSelect.SelectedIndex = c_time;
            // getTimeSelect(c_time) gives seconds. For example c_time 1 → 10 → 10000 ms between
            // dis_select flips.
            this.dispSwitchTimer.Interval = getTimeSelect(c_time) * 1000;
            this.dispSwitchTimer.Enabled = (c_combox == 2);

            // The CPU, GPU and motherboard groups are enabled. guiUpdate looks for those three
            // hardware types.
            myComputer.Open();
            myComputer.IsCpuEnabled = true;
            myComputer.IsGpuEnabled = true;
            myComputer.IsMotherboardEnabled = true;

            usbInfo = new USB_info();

            // Both loops never return, and these are foreground threads. The process therefore
            // ends only through Environment.Exit in MenuItem_exit_Click.
            this.workThread = new System.Threading.Thread(this.Work);
            workThread.Priority = System.Threading.ThreadPriority.Highest;
            workThread.Start();

            guiThread = new System.Threading.Thread(this.guiUpdate);
            guiThread.Priority = System.Threading.ThreadPriority.Highest;
            guiThread.Start();
            // The app starts hidden in the tray. It shows itself on a double-click of the tray
            // icon.
            this.Hide();
            this.Opacity = 1;
            this.changeLanguageflag = false;
            this.winloadflag = 1;


        }
        /// <summary>
        /// Uses the module file name as the Run value name and the full executable path as its
        /// data.
        /// </summary>
        public static bool SetMeStart(bool onOff)
        {
            String exeName = Process.GetCurrentProcess().MainModule.ModuleName;
            String appPath = Process.GetCurrentProcess().MainModule.FileName;
            return SetAutoStart(onOff, exeName, appPath);
        }

        /// <summary>
        /// Writes the registry only when the requested state differs from the current one. Returns
        /// true when nothing needed doing or the write succeeded, and false if SelfRunning failed.
        /// </summary>
        public static bool SetAutoStart(bool onOff, string appName, string appPath)
        {
            bool succeeded = true;
            if (!IsExistKey(appName, appPath) && onOff)
            {
                succeeded = SelfRunning(onOff, appName, appPath);
            }
            else if (IsExistKey(appName, appPath) && !onOff)
            {
                succeeded = SelfRunning(onOff, appName, appPath);
            }
            return succeeded;
        }

        const String RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Looks for a value in the machine-wide Run key whose name matches keyName, ignoring case.
        /// A match with a different path is deleted and reported as absent, so SetAutoStart re-adds
        /// it with the current path when enabling. Any exception gives false.
        /// </summary>
        private static bool IsExistKey(String keyName, string appPath)
        {
            try
            {
                var rk = Registry.LocalMachine;
                // Opening the key for writing under HKEY_LOCAL_MACHINE normally needs
                // administrator rights. A denial throws and ends in the catch.
                using (var rkApp = rk.OpenSubKey(RunKeyPath, true))
                using (RegistryKey rkRun = rk.OpenSubKey(RunKeyPath, true) ??
                                       rk.CreateSubKey(@"SOFTWARE").CreateSubKey("Microsoft").CreateSubKey("Windows").CreateSubKey("CurrentVersion").CreateSubKey("Run"))
                {
                    foreach (string sName in rkRun.GetValueNames())
                    {
                        if (sName.ToUpper() == keyName.ToUpper())
                        {
                            if (rkApp.GetValue(keyName).ToString() != appPath)
                            {
                                SelfRunning(false, keyName, appPath);
                                return false;
                            }
                            else
                            { return true; }
                        }
                    }
                    return false;
                }
            }
            catch
            { return false; }
        }

        /// <summary>
        /// With isStart true, the Run value is set to the given path. Otherwise every value name
        /// matching exeName, ignoring case, is deleted. Any exception is reported as false.
        /// </summary>
        private static bool SelfRunning(bool isStart, string exeName, string path)
        {
            try
            {
                RegistryKey localMachine = Registry.LocalMachine;
                RegistryKey rKey = localMachine.OpenSubKey(RunKeyPath, true);

                if (rKey == null)
                    localMachine.CreateSubKey(@"SOFTWARE//Microsoft//Windows//CurrentVersion//Run");

                if (isStart)
                {
                    rKey.SetValue(exeName, path);
                    rKey.Close();
                }
                else
                {
                    string[] sNames = rKey.GetValueNames();
                    foreach (string sName in sNames)
                    {
                        if (sName.ToUpper() == exeName.ToUpper())
                        {
                            rKey.DeleteValue(exeName);
                            rKey.Close();
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs forever on its own thread, about once a second. It refreshes the sensors, copies
        /// chosen readings into the shared fields, queues UI updates, appends one chart point and
        /// redraws the chart. Each lookup has its own try block, so a missing sensor or a null
        /// Value leaves the previous value in place.
        /// </summary>
        private void guiUpdate()
        {

            while (true)
            {
                ushort gui_sta = 0;
                cpu_fan_get_flag = 0;
                cpu_load_get_flag = 0;
                cpu_temp_get_flag = 0;

                cpu_clk_get_flag = 0;
                gpu_temp_get_flag = 0;

                try
                {
                    // The visitor is applied to every hardware node so that the sensor values read
                    // below are current for this pass.
                    myComputer.Accept(updateVisitor);
                }
                catch { }


                // hw_count rises after every hardware entry. The CPU branch therefore runs only
                // when the CPU is the first entry in Hardware.
                int hw_count = 0;

                for (int i = 0; i < myComputer.Hardware.Count; i++)
                {
                    if (myComputer.Hardware[i].HardwareType == HardwareType.Cpu&& hw_count==0)
                    {
                        {
                            try
                            {
                                bool b_temp = false;
                                for (int j = 0; j < myComputer.Hardware[i].Sensors.Length; j++)
                                {
                                    {
                                        // The package sensor is preferred. Its value is truncated,
                                        // so 54.8 becomes 54. In Fahrenheit mode the display shows
                                        // (int)(32 + 1.8 × 54) = 129.
                                        if (myComputer.Hardware[i].Sensors[j].SensorType == SensorType.Temperature && myComputer.Hardware[i].Sensors[j].Name == "CPU Package")
                                        {
                                            CPU_Info_Temp = (int)(myComputer.Hardware[i].Sensors[j].Value.Value);
                                            gui_sta++;

                                            if (tempType == 0)
                                            {
                                                // The lambda reads the CPU_Info_Temp field when the
                                                // dispatcher runs it, which may be after a later
                                                // pass has changed the field.
                                                this.Dispatcher.BeginInvoke(new Action(() =>
                                                {
                                                    this.txb_tempDisp.Text = CPU_Info_Temp + "℃";
                                                }));
                                            }
                                            else
                                            {
                                                float temp = 32 + 1.8f * CPU_Info_Temp;
                                                this.Dispatcher.BeginInvoke(new Action(() =>
                                                {
                                                    this.txb_tempDisp.Text = ((int)temp) + "℉";
                                                }));
                                            }
                                            b_temp = true;
                                            break;
                                        }
                                    }
                                 
                                }

                                // Without a package sensor, the first temperature sensor whose
                                // name contains "CORE" in any case is used instead.
                                if (!b_temp)
                                {
                                    for (int j = 0; j < myComputer.Hardware[i].Sensors.Length; j++)
                                    {

                                        if (myComputer.Hardware[i].Sensors[j].SensorType == SensorType.Temperature && myComputer.Hardware[i].Sensors[j].Name.ToUpper().Contains("CORE"))
                                        {
                                            CPU_Info_Temp = (int)(myComputer.Hardware[i].Sensors[j].Value.Value);
                                            gui_sta++;

                                            if (tempType == 0)
                                            {
                                                this.Dispatcher.BeginInvoke(new Action(() =>
                                                {
                                                    this.txb_tempDisp.Text = CPU_Info_Temp + "℃";
                                                }));
                                            }
                                            else
                                            {
                                                float temp = 32 + 1.8f * CPU_Info_Temp;
                                                this.Dispatcher.BeginInvoke(new Action(() =>
                                                {
                                                    this.txb_tempDisp.Text = ((int)temp) + "℉";
                                                }));
                                            }
                                            b_temp = true;
                                            break;
                                        }
                                    }
                                    
                                   
                                }
                            }
                            catch
                            {
                            }

                            try
                            {
                                bool b_load = false;
                                for (int j = 0; j < myComputer.Hardware[i].Sensors.Length; j++)
                                {
                                    // Total load is preferred, and the load of the first core is
                                    // the fallback. The bar value equals the percentage, and the
                                    // shared binding gets the same value as a fraction, for
                                    // example 37 → 0.37.
                                    if (myComputer.Hardware[i].Sensors[j].SensorType == SensorType.Load && myComputer.Hardware[i].Sensors[j].Name == "CPU Total")
                                    {
                                        CPU_Info_Load = (int)(myComputer.Hardware[i].Sensors[j].Value.Value);
                                        gui_sta++;
                                        this.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            this.txb_cpuLoad.Text = CPU_Info_Load + "%";

                                            this.pb_cpuLoad.Value = (((CPU_Info_Load / 100.0f) * 100));
                                            this.progbar.BarBindingVal = ((CPU_Info_Load / 100.0f));
                                        }));
                                        b_load = true;
                                        break;
                                    }

                                }

                                if (!b_load)
                                {
                                    for (int j = 0; j < myComputer.Hardware[i].Sensors.Length; j++)
                                    {
                                        if (myComputer.Hardware[i].Sensors[j].SensorType == SensorType.Load && myComputer.Hardware[i].Sensors[j].Name == "CPU Core #1")
                                        {
                                            CPU_Info_Load = (int)(myComputer.Hardware[i].Sensors[j].Value.Value);
                                            gui_sta++;
                                            this.Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                this.txb_cpuLoad.Text = CPU_Info_Load + "%";

                                                this.pb_cpuLoad.Value = (((CPU_Info_Load / 100.0f) * 100));
                                                this.progbar.BarBindingVal = ((CPU_Info_Load / 100.0f));
                                            }));
                                            b_load = true;
                                            break;
                                        }

                                    }
                                }
                            
                            }
                            catch
                            {
                            }
                            

                            try
                            {
                                for (int j = 0; j < myComputer.Hardware[i].Sensors.Length; j++)
                                {
                                    // Reads the clock of the first core under either sensor name.
                                    // clk_tenthGHz is the clock in hundreds of MHz, for example
                                    // 4567 → 45, shown as "4.5GHz". The bar shows the current
                                    // clock as a percentage of the sensor's recorded maximum.
                                    if (myComputer.Hardware[i].Sensors[j].SensorType == SensorType.Clock)
                                    {
                                        if (myComputer.Hardware[i].Sensors[j].Name=="Core #1")
                                        {
                                            CPU_Info_CLK = (int)(myComputer.Hardware[i].Sensors[j].Value.Value);
                                            float clk_max = (int)(myComputer.Hardware[i].Sensors[j].Max.Value);
                                            gui_sta++;
                                            int clk_tenthGHz = (Convert.ToInt32(CPU_Info_CLK) / (100));
                                            if (clk_tenthGHz > 9999)
                                                clk_tenthGHz = 9999;
                                            if (clk_tenthGHz > 10000 || clk_tenthGHz < 0)
                                                clk_tenthGHz = 0000;

                                            this.Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                this.txb_cpuClk.Text = (Convert.ToDouble(clk_tenthGHz) / 10).ToString() + "GHz";
                                                if (clk_max > 0)
                                                {
                                                    this.pb_cpuClk.Value = ((CPU_Info_CLK / (clk_max)) * 100);
                                                }
                                            }));
                                            break;
                                        }
                                        else if (myComputer.Hardware[i].Sensors[j].Name == "CPU Core #1" && myComputer.Hardware[i].Sensors[j].SensorType == SensorType.Clock)
                                        {
                                            CPU_Info_CLK = (int)(myComputer.Hardware[i].Sensors[j].Value.Value);
                                            float clk_max = (int)(myComputer.Hardware[i].Sensors[j].Max.Value);
                                            gui_sta++;
                                            int clk_tenthGHz = (Convert.ToInt32(CPU_Info_CLK) / (100));
                                            if (clk_tenthGHz > 9999)
                                                clk_tenthGHz = 9999;
                                            if (clk_tenthGHz > 10000 || clk_tenthGHz < 0)
                                                clk_tenthGHz = 0000;

                                            this.Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                this.txb_cpuClk.Text = (Convert.ToDouble(clk_tenthGHz) / 10).ToString() + "GHz";
                                                if (clk_max > 0)
                                                {
                                                    this.pb_cpuClk.Value = ((CPU_Info_CLK / (clk_max)) * 100);
                                                }
                                            }));
                                            break;
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }

                            try
                            {

                                for (int j = 0; j < myComputer.Hardware[i].Sensors.Length; j++)
                                {
                                    if (myComputer.Hardware[i].Sensors[j].SensorType == SensorType.Power)
                                    {
                                        // Package power under either name. The bar is relative to
                                        // the highest value the sensor has recorded, so it reads
                                        // 100% whenever the current draw equals that peak.
                                        if (myComputer.Hardware[i].Sensors[j].Name == "Package" || myComputer.Hardware[i].Sensors[j].Name == "CPU Package")
                                        {
                                            CPU_Info_Power = (int)(myComputer.Hardware[i].Sensors[j].Value.Value);
                                            float power_max = (int)(myComputer.Hardware[i].Sensors[j].Max.Value);
                                            gui_sta++;
                                            this.Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                this.txb_cpuPower.Text = CPU_Info_Power + "W";
                                                if (power_max > 0)
                                                {
                                                    this.pb_cpuPower.Value = ((CPU_Info_Power / (power_max)) * 100);

                                                }
                                            }));
                                            break;
                                        }

                                    }
                                }
                            }
                            catch
                            {
                            }




                        }
                    }
                    hw_count++;
                    // The fan speed is taken from the first fan sensor with a non-zero reading,
                    // searched across the motherboard's sub-devices. If none reads above 0,
                    // CPU_Fan_RPM keeps the last value read, which can be 0.
                    if (myComputer.Hardware[i].HardwareType == HardwareType.Motherboard)
                    {
                        if (cpu_fan_get_flag == 0)
                        {
                            try
                            {
                                if (cpu_fan_get_flag == 0)
                                {
                                    for (int j = 0; j < myComputer.Hardware[i].SubHardware.Length; j++)
                                    {
                                        try
                                        {
                                            if (cpu_fan_get_flag == 0)
                                            {
                                                for (int k = 0; k < myComputer.Hardware[i].SubHardware[j].Sensors.Length; k++)
                                                {
                                                    if (myComputer.Hardware[i].SubHardware[j].Sensors[k].SensorType == SensorType.Fan)
                                                    {

                                                        CPU_Fan_RPM = (int)(myComputer.Hardware[i].SubHardware[j].Sensors[k].Value.Value);
                                                        if (CPU_Fan_RPM > 0)
                                                        {
                                                            cpu_fan_get_flag = 1;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        catch
                                        { }
                                    }
                                }
                            }
                            catch
                            {

                            }
                        }
                    }
                    // The AMD, NVIDIA and Intel branches share gpu_temp_get_flag. The first
                    // temperature sensor of whichever GPU comes first in Hardware wins for this
                    // pass.
                    if (myComputer.Hardware[i].HardwareType == HardwareType.GpuAmd)
                    {
                        if (gpu_temp_get_flag == 0)
                        {
                            try
                            {
                                if (gpu_temp_get_flag == 0)
                                {
                                    for (int j = 0; j < myComputer.Hardware[i].Sensors.Length; j++)
                                    {

                                        if (myComputer.Hardware[i].Sensors[j].SensorType == SensorType.Temperature)
                                        {
                                            GPU_Info_Temp = (int)(myComputer.Hardware[i].Sensors[j].Value.Value);
                                            gpu_temp_get_flag = 1;
                                            break;
                                        }

                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    if (myComputer.Hardware[i].HardwareType == HardwareType.GpuNvidia)
                    {
                        if (gpu_temp_get_flag == 0)
                        {
                            try
                            {
                                if (gpu_temp_get_flag == 0)
                                {
                                    for (int j = 0; j < myComputer.Hardware[i].Sensors.Length; j++)
                                    {

                                        if (myComputer.Hardware[i].Sensors[j].SensorType == SensorType.Temperature)
                                        {
                                            GPU_Info_Temp = (int)(myComputer.Hardware[i].Sensors[j].Value.Value);
                                            gpu_temp_get_flag = 1;
                                            break;
                                        }

                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    if (myComputer.Hardware[i].HardwareType == HardwareType.GpuIntel)
                    {
                        if (gpu_temp_get_flag == 0)
                        {
                            try
                            {
                                if (gpu_temp_get_flag == 0)
                                {
                                    for (int j = 0; j < myComputer.Hardware[i].Sensors.Length; j++)
                                    {

                                        if (myComputer.Hardware[i].Sensors[j].SensorType == SensorType.Temperature)
                                        {
                                            GPU_Info_Temp = (int)(myComputer.Hardware[i].Sensors[j].Value.Value);
                                            gpu_temp_get_flag = 1;
                                            break;
                                        }

                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                }


                // Once 70 points are stored, the history shifts left by one and the new sample
                // goes in at index 70. wave_point then becomes 71 again, so the chart scrolls
                // instead of growing.
                if (wave_point >= (70))
                {
                    wave_point = 70;
                    if(wave_comp==0)
                    {
                        wave_comp = 1;
                        for (int k = 0; k < 91; k++)
                        {
                            wave_temp[k] = wave_temp[k + 1];
                            wave_usage[k] = wave_usage[k + 1];
                        }
                    }
                    else
                    {
                        for (int k = 0; k <= 91; k++)
                        {
                            wave_temp[k] = wave_temp[k + 1];
                            wave_usage[k] = wave_usage[k + 1];
                        }
                    }
                   
                }
                

                // Chart values are capped at 100 because the plot maps 100 units to 160 px of the
                // 167 px image.
                int temp_val = (Convert.ToInt32(CPU_Info_Temp));
                if (temp_val > 100)
                    temp_val = 100;

                int usage_val = (Convert.ToInt32(CPU_Info_Load));
                if (usage_val > 100)
                    usage_val = 100;

                wave_temp[wave_point] = (temp_val);
                wave_usage[wave_point] = (usage_val);

                wave_point++;
                try
                {
                    // DrawWave touches the Image control, so it must run on the UI thread. It
                    // reads the arrays when it runs, not when it was queued.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        DrawWave();
                    }));

                }
                catch { }

                if (timecnt == 0)
                {
                    timecnt = 10;
                }
                System.Threading.Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// Redraws the whole chart into a new bitmap on every call: a legend, 10 evenly spaced
        /// vertical lines, and 11 horizontal lines labelled 10 to 100. Then come the temperature
        /// (red) and load (green) polylines at 6 px per sample and 1.6 px per unit.
        /// </summary>
        void DrawWave()
        {
          
                int verticalLineNum = 10;
                int horizontalLineNum = 11;

            
                // The bitmap matches the Image size of 420×167 at 96 DPI, so one drawing unit
                // equals one pixel.
                var target = new RenderTargetBitmap((int)image.Width, (int)image.Height, 96, 96, PixelFormats.Pbgra32);

                var dv = new DrawingVisual();
                this.image.Source = null;
                
                using (var dc = dv.RenderOpen())
                {
                    SolidColorBrush gridBrush = new SolidColorBrush(Colors.Brown);
                    SolidColorBrush tempLegendBrush = new SolidColorBrush(Colors.Red);
                    SolidColorBrush usageLegendBrush = new SolidColorBrush(Colors.LightGreen);

                    // The legend swatches sit 80 to 50 px from the right edge, and their labels
                    // start at 50 px from the right.
                    dc.DrawLine(new Pen(tempLegendBrush, 4), new Point(this.image.Width - 80, 13), new Point(this.image.Width - 50, 13));
                    dc.DrawLine(new Pen(usageLegendBrush, 4), new Point(this.image.Width - 80, 25), new Point(this.image.Width - 50, 25));
                    DrawLabel(dc, "CPU Temp", (int)this.image.Width - 50, 8, Color.FromArgb(255, 26, 31, 38), false,6);
                    DrawLabel(dc, "CPU Usage", (int)this.image.Width - 50, 20, Color.FromArgb(255, 26, 31, 38), false,6);


                    // 画垂直线
                    for (int i = 0; i < verticalLineNum; i++)
                    {
                        dc.DrawLine(new Pen(gridBrush, 0.5), new Point((i + 1) * this.image.Width / verticalLineNum, 0),
                            new Point((i + 1) * this.image.Width / verticalLineNum, this.image.Height));
                    }

                    // 画水平线
                    float yScaleWidth = (float)((image.Height - 7) / (horizontalLineNum - 1));
                    double y = this.image.Height;
                    for (int i = 0; i < horizontalLineNum; i++)
                    {
                        if (i > 0)
                        {
                            DrawLabel(dc, (i * 10) + "", 0, (int)(y - i * yScaleWidth - 5), Colors.YellowGreen, true,6);
                        }
                        dc.DrawLine(new Pen(gridBrush, 0.5), new Point(0, y - i * yScaleWidth), new Point(this.image.Width, y - i * yScaleWidth));
                    }

                    // There are wave_point − 1 segments, each from sample i to i + 1. A full chart
                    // of 71 points spans 0 to 420 px.
                    for (int i = 0; i < wave_point - 1; i++)
                    {
                        int x1 = i * 6;
                        int x2 = x1 + 6;
                        SolidColorBrush tempLineBrush = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));
                        SolidColorBrush usageLineBrush = new SolidColorBrush(Colors.LightGreen);

                        // The temperature height is clipped to the image height. Usage needs no
                        // clip because it is already capped at 100, which is 160 px.
                        double py1 = Convert.ToInt32(wave_temp[i] * 1.6);
                       if (py1 > image.Height)
                            py1 = image.Height;
                        double py2 = Convert.ToInt32(wave_temp[i + 1] * 1.6);
                       if (py2 > image.Height)
                            py2 = image.Height;
                        dc.DrawLine(new Pen(tempLineBrush, 1.5), new Point(x1, image.Height - py1), new Point(x2, image.Height - py2));
                        dc.DrawLine(new Pen(usageLineBrush, 1.5), new Point(x1, image.Height - Convert.ToInt32(wave_usage[i] * 1.6)), new Point(x2, image.Height - Convert.ToInt32(wave_usage[i + 1] * 1.6)));
                    }
                }

                target.Render(dv);
                this.image.Source = target;
            
        }
        /// <summary>
        /// Draws a short label at (x, y). The font size is given in points and converted to
        /// device-independent units by × 4/3, so 6 becomes 8. isGradient fades the colour to black
        /// from top to bottom, while a two-stop brush of the same colour gives solid text.
        /// </summary>
        private void DrawLabel(DrawingContext drawingContext, string text, int x, int y, Color cl, bool isGradient,int fontsize)
        {

            FormattedText formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                FlowDirection.LeftToRight,
                new Typeface("Verdana"),
                32,
                Brushes.Black
            );
            formattedText.MaxTextWidth = 300;
            formattedText.MaxTextHeight = 100;
            formattedText.SetFontSize(fontsize*(4.0/3.0));
            
               if (isGradient)
            formattedText.SetForegroundBrush(new LinearGradientBrush(cl,Colors.Black, 90.0));
            else
                formattedText.SetForegroundBrush(new LinearGradientBrush(cl, cl, 90.0));
            drawingContext.DrawText(formattedText, new System.Windows.Point(x, y));

        }
        /// <summary>
        /// Endless send loop. It rescans when no device is known or the port count has changed, and
        /// otherwise builds one frame from the shared sensor fields and writes it to each verified
        /// port. About every 100 ms plus work time, each device gets one frame.
        /// </summary>
        private void Work()
        {

            
            while (true)
            {
                int send_len = 0;
                while (true)
                {
                    // With no verified device, Connect_Dev runs and is given 300 ms. If it still
                    // finds nothing, the inner loop ends and the outer loop waits 100 ms before
                    // trying again.
                    if (PortName_cnt == 0)
                    {
                        Connect_Dev();
                        System.Threading.Thread.Sleep(300);
                    }
                    if (PortName_cnt <= 0)
                    {
                        break;
                    }



                    ArrayPort = usbInfo.GetCOMFromPIDVID(0x1A86, 0x5722);
                    // A different number of matching ports means a device was added or removed.
                    // Clearing the count makes the next inner pass rescan.
                    if (ArrayPort.Length != Port_cnt)
                    {
                        PortName_cnt = 0;
                    }
                    else
                    {
                        if (PortName_cnt >= (1))
                        {
                            float gt = GPU_Info_Temp;

                            float ct = CPU_Info_Temp;
                            if (gt < 0)
                                gt = 0;

                            if (ct < 0)
                                ct = 0;
                            // The modulo keeps the values inside a byte: 300 % 256 = 44.
                            // Fahrenheit conversion is applied afterwards and clamped to 255. For
                            // example 70 °C → 158 °F, while 130 °C → 266 → 255.
                            CPU_Info_Load = CPU_Info_Load % 256;
                            ct = ct % 256;

                            gt = gt % 256;

                            if (tempType == 1)
                                gt = 32 + 1.8f * gt;

                            if (tempType == 1)
                                ct = 32 + 1.8f * ct;

                            if (gt > 255)
                                gt = 255;
                            if (ct > 255)
                                ct = 255;

                            // Frame layout: 0 CPU temp, 1 load, 2 mode bits, 3–4 fan rpm, 5–6
                            // clock in MHz, 7–8 power. Then 9 GPU temp, 10 zero, 11 tempType, 12
                            // zero. Two-byte fields are little-endian.
                            tx_data[0] = Convert.ToByte(ct);
                            tx_data[1] = Convert.ToByte(CPU_Info_Load);

                            tx_data[2] = 0x00;
                            // Mode 0 always sends 0x40 and mode 1 always sends 0x80. Mode 2 sends
                            // whichever of the two dispSwitchTimer last chose.
                            if (System_Data[1] == "0")
                                tx_data[2] |= 0x40;
                            else if (System_Data[1] == "1")
                                tx_data[2] |= 0x80;
                            else if (System_Data[1] == "2")
                                tx_data[2] |= dis_select;

                            if (CPU_Fan_RPM > 9999)
                            {
                                CPU_Fan_RPM = 9999;
                            }

                            if (CPU_Info_CLK > 9999)
                            {
                                CPU_Info_CLK = 9999;
                            }

                            if (CPU_Info_CLK > 65535 || CPU_Info_CLK < 0)
                            {
                                CPU_Info_CLK = 0;
                            }

                                 // Example: 1200 rpm = 0x04B0, giving byte 3 = 0xB0 and byte 4 =
                                 // 0x04. The 9999 cap keeps the value inside a short.
                                 tx_data[3] = Convert.ToByte(Convert.ToInt16(CPU_Fan_RPM) & 0xff);
                                 tx_data[4] = Convert.ToByte(Convert.ToInt16(CPU_Fan_RPM) >> 8 & 0xff);

                            // Example: 4500 MHz = 0x1194, giving byte 5 = 0x94 and byte 6 = 0x11.
                            tx_data[5] = Convert.ToByte(Convert.ToInt16(CPU_Info_CLK) & 0xff);
                            tx_data[6] = Convert.ToByte(Convert.ToInt16(CPU_Info_CLK) >> 8 & 0xff);

                            tx_data[7] = Convert.ToByte(Convert.ToInt16(CPU_Info_Power) & 0xff);
                            tx_data[8] = Convert.ToByte(Convert.ToInt16(CPU_Info_Power) >> 8 & 0xff);

                            tx_data[9] = Convert.ToByte(gt);
                            tx_data[10] = 0;
                            tx_data[11] = (byte)tempType;

                            tx_data[12] = 0;
                            if (this.data_send_flag == 0)
                            {
                                send_len = 7;
                                data_send_flag = 1;

                            }
                            else
                            {
                                send_len = 13;
                                data_send_flag = 0;
                            }
                            try
                            {
                                // Connect_Dev leaves serialPort1 on the last port it scanned. The
                                // port is reopened on the first verified device before writing.
                                if (serialPort1.PortName != this.PortName[0])
                                {
                                    serialPort1.Close();
                                    serialPort1.PortName = this.PortName[0];
                                }
                                if (this.serialPort1.IsOpen == false)
                                {
                                    serialPort1.PortName = this.PortName[0];
                                    serialPort1.Open();
                                }

                                // serialPort1 always gets the full 13 bytes. serialPort2 to
                                // serialPort4 get send_len from the alternation above, which is 7
                                // or 13.
                                send_len = 13;
                                this.serialPort1.Write(tx_data, 0, send_len);
                                sentCnt = (sentCnt + 1);
                                // Each write adds one to the counter, and any non-handshake data
                                // from the device resets it. More than 20 writes without such data
                                // clears the device list, and continue sends the loop straight
                                // back to Connect_Dev.
                                if (sentCnt > 20)
                                {
                                    sentCnt = 0;
                                    this.PortName_cnt = 0;
                                    continue;
                                }

                            }
                            catch
                            {
                            }
                        }
                        if (PortName_cnt >= (2))
                        {
                            try
                            {
                                if (serialPort2.PortName != this.PortName[1])
                                {
                                    serialPort2.Close();
                                    serialPort2.PortName = this.PortName[1];
                                }
                                if (this.serialPort2.IsOpen == false)
                                {
                                    serialPort2.Open();
                                }



                                serialPort2.Write(tx_data, 0, send_len);
                                sentCnt = (sentCnt + 1);
                                // The counter is shared across ports. With two devices it rises by
                                // two per cycle, so port 2 sees 12 after six silent cycles and
                                // forces a rescan.
                                if (sentCnt > 10)
                                {
                                    sentCnt = 0;
                                    this.PortName_cnt = 0; continue;
                                }
                            }
                            catch
                            {
                            }
                        }

                        if (PortName_cnt >= (3))
                        {
                            try
                            {
                                if (serialPort3.PortName != this.PortName[2])
                                {
                                    serialPort3.Close();
                                    serialPort3.PortName = this.PortName[2];
                                }
                                if (this.serialPort3.IsOpen == false)
                                {
                                    serialPort3.Open();
                                }
                                serialPort3.Write(tx_data, 0, send_len);
                                sentCnt = (sentCnt + 1);
                                if (sentCnt > 10)
                                {
                                    sentCnt = 0;
                                    this.PortName_cnt = 0; continue;
                                }

                            }
                            catch
                            {
                            }
                        }
                        if (PortName_cnt >= (4))
                        {
                            try
                            {
                                if (serialPort4.PortName != this.PortName[3])
                                {
                                    serialPort4.Close();
                                    serialPort4.PortName = this.PortName[3];
                                }
                                if (this.serialPort4.IsOpen == false)
                                {
                                    serialPort4.Open();
                                }
                                serialPort4.Write(tx_data, 0, send_len);
                                sentCnt = (sentCnt + 1);
                                if (sentCnt > 10)
                                {
                                    sentCnt = 0;
                                    this.PortName_cnt = 0; continue;
                                }

                            }
                            catch
                            {
                            }
                        }
                        // One frame per device per pass. The break returns to the outer loop's 100
                        // ms sleep.
                        break;
                    }

                }
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Reads the four settings from section COM_PARAM of Config_Data.Dat in the application
        /// folder. The defaults apply only if reading throws: Chinese, combined display mode,
        /// switch-time index 1, and autostart off.
        /// </summary>
        void LoadConfig()
        {
            try
            {
                ReadIniFile readIniFile = new ReadIniFile(AppDomain.CurrentDomain.BaseDirectory + "Config_Data.Dat");
                System_Data[0] = readIniFile.IniReadValue("COM_PARAM", "LANGUAGE");
                System_Data[1] = readIniFile.IniReadValue("COM_PARAM", "DISPCONTENT");
                System_Data[2] = readIniFile.IniReadValue("COM_PARAM", "TIMESELECT");
                System_Data[7] = readIniFile.IniReadValue("COM_PARAM", "AUTOSTART");

            }
            catch
            {
                System_Data[0] = "Chinese";
                System_Data[1] = "2";
                System_Data[2] = "1";
                System_Data[3] = "3";
                System_Data[4] = "Checked";
                System_Data[5] = "0";
                System_Data[7] = "False";
            }
        }

        /// <summary>
        /// Takes the autostart state from the checkbox first, so the saved value always matches
        /// what is shown. It then writes the four settings. Write errors are ignored.
        /// </summary>
        void SaveConfig()
        {
            if (cxb_autoStart.IsChecked == true)
            {
                System_Data[7] = "True";
            }
            else
            {
                System_Data[7] = "False";
            }
            try
            {

                ReadIniFile readIniFile = new ReadIniFile(AppDomain.CurrentDomain.BaseDirectory + "\\" + "Config_Data.Dat");
                readIniFile.IniWriteValue("COM_PARAM", "LANGUAGE", (System_Data[0]));
                readIniFile.IniWriteValue("COM_PARAM", "DISPCONTENT", System_Data[1]);

                readIniFile.IniWriteValue("COM_PARAM", "TIMESELECT", System_Data[2]);
                readIniFile.IniWriteValue("COM_PARAM", "AUTOSTART", System_Data[7]);
            }
            catch
            {

            }
        }
        /// <summary>
        /// Pushes System_Data onto the controls: the language labels, the display mode (stored "-1"
        /// or unreadable → 0), the switch-time index (unreadable → 0) and the autostart checkbox.
        /// </summary>
        void Data_to_ctr()
        {
            if (this.System_Data[0] == "Chinese")
                ChangeLanguage(0);
            else
                ChangeLanguage(1);
            try
            {
                if (this.System_Data[1] == "-1")
                {
                    cmb_dispenseSelect.SelectedIndex = (0);
                }
                else
                {
                    cmb_dispenseSelect.SelectedIndex = (Convert.ToInt32(this.System_Data[1]));
                }
            }
            catch { cmb_dispenseSelect.SelectedIndex = (0); }
            try
            {
                this.cmb_timeSelect.SelectedIndex = (Convert.ToInt32(this.System_Data[2]));
            }
            catch
            {
                this.cmb_timeSelect.SelectedIndex = (0);
            }


            try
            {
                if (System_Data[7] == "True")
                {
                    cxb_autoStart.IsChecked = (true);
                }
                else
                {
                    cxb_autoStart.IsChecked = (false);
                }

            }
            catch
            {
                cxb_autoStart.IsChecked = (true);
            }



        }
        private void NotifyIco_MouseDoubleClick(object sender, RoutedEventArgs e)
        {
            this.Show();
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Saves the settings and closes the hardware monitor. Environment.Exit then ends the
        /// process, including the two endless foreground threads, which Window_Closing alone would
        /// leave running.
        /// </summary>
        private void MenuItem_exit_Click(object sender, RoutedEventArgs e)
        {
            try { SaveConfig(); } catch { }

            try
            {
                myComputer.Close();
            }
            catch { }
            Environment.Exit(0);


        }
        /// <summary>
        /// winloadflag is held at 0 while the combo boxes are rebuilt in the new language, so their
        /// selection events neither save nor retime dispSwitchTimer. The language choice is saved
        /// before the rebuild.
        /// </summary>
        private void subitem_seltct_cn_Click(object sender, RoutedEventArgs e)
        {
            this.winloadflag = 0;
            changeLanguageflag = true;
            this.System_Data[0] = "Chinese";
            SaveConfig();
            ChangeLanguage(0);
            Data_to_ctr();
            changeLanguageflag = false;
            this.winloadflag = 1;

        }

        private void subitem_seltct_en_Click(object sender, RoutedEventArgs e)
        {
            this.winloadflag = 0;
            changeLanguageflag = true;
            this.System_Data[0] = "English";
            SaveConfig();
            ChangeLanguage(1);
            Data_to_ctr();
            changeLanguageflag = false;
            this.winloadflag = 1;
        }
      
        /// <summary>
        /// Wired to Click, so it runs on both checking and unchecking. It updates the registry Run
        /// entry and then saves the state that the checkbox shows.
        /// </summary>
        private void cxb_autoStart_Checked(object sender, RoutedEventArgs e)
        {

            if (cxb_autoStart.IsChecked == true)
            {
                System_Data[7] = "True";
            }
            else
            {
                System_Data[7] = "False";
            }
            // A failed registry write, such as one without rights to the Run key, turns the
            // checkbox back, so the saved setting keeps to the entry.
            if (!SetMeStart(cxb_autoStart.IsChecked == true))
                cxb_autoStart.IsChecked = !(cxb_autoStart.IsChecked == true);
            SaveConfig();
        }
    }
}
