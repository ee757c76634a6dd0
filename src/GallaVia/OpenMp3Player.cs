using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;


namespace GallaVia
{
    public class OpenMp3Player
    {

        /// <summary>
        /// True from the StartUDP call that starts the listener until the next StartUDP or Close
        /// call; StartUDP uses it to decide whether to start or stop.
        /// </summary>
        private static bool IsUdpcRecvStart = false;
        public static string _message = "";
        public static int idx = 0;
        /// <summary>
        /// Loop condition for the receive thread; a thread blocked inside Receive leaves the loop
        /// only through the exception raised when the client is closed.
        /// </summary>
        private static bool IsRec = false;


        static UdpClient udpcRecv;

        static Thread thrRecv;

        /// <summary>
        /// 启动socket监听
        /// </summary>
        public static void StartUDP()
        {
            if (!IsUdpcRecvStart)// 如果线程已经启动，则不需要再次初始化      
            {
                IsRec = true;
                //初始化UDPClient对象，指定监听的端口和本机地址
                udpcRecv = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 9966));//服务端监听的端口，设置服务器地址
                //初始化线程，同时设置要执行的方法
                thrRecv = new Thread(new ThreadStart(ReceiveMessage));
                thrRecv.Start();
                IsUdpcRecvStart = true;
            }
            else
            {
                //关闭本次网络通信，并释放线程资源
                thrRecv.Abort();
                udpcRecv.Close();
                IsUdpcRecvStart = false;
                //执行此语句后，本服务器无法再次接收到任何数据，如果需要再次接收数据，你需要再次初始化。
                //Close方法关闭本机上指定的远程主机的UDP连接。
                IsRec = false;
            }
        }
        /// <summary>
        /// 接收消息
        /// </summary>
        private static void ReceiveMessage()
        {
            //监听主机的端口
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (IsRec)
            {
                try
                {
                    //关闭udpcRecv后，此处会出现异常，利用此异常退出线程
                    Byte[] data = udpcRecv.Receive(ref remote);//监听来自任何IP和端口的消息。另外Receive()是阻塞语句，会堵塞，直到接收到消息，所以你关闭udpClient后，无法结束线程，所以下面的抓取异常后，结束进程。
                    // Decodes the payload as UTF-16 (Encoding.Unicode) and splits it on '|'; for
                    // example "play|OK" gives ["play","OK"], and the second field then matches
                    // case-insensitively.
                    string[] UDPdata = Encoding.Unicode.GetString(data, 0, data.Length).Split('|');
                    // Messages with no '|' or whose second field is not "ok" are dropped without
                    // changing any state.
                    if (UDPdata.Length > 1 && UDPdata[1].ToLower() == "ok")
                    {
                        idx++;
                        // Stores the second field exactly as sent, for example "OK", not the
                        // lowercased text.
                        _message = UDPdata[1];
                    }

                }
                catch (Exception)
                {
                    // Any exception ends the thread, including the one thrown when Close or
                    // StartUDP closes the client.
                    break;

                }

            }
        }


        /// <summary>
        /// 启动mp3播放器
        /// </summary>
        /// <param name="Mp3PlayerPath">mp3播放器的绝对路径</param>
        /// <param name="ProcessName">mp3播放器的进程名称不带.exe小写</param>
        public static void OpenMp3PlayerFuntion(string Mp3PlayerPath, string ProcessName)
        {
            Boolean isRunning = false;
            // Scans every process; once a match is found, isRunning stays true.
            foreach (Process p in Process.GetProcesses())//检查是否已经启动，如果启动了，则不再进入。
            {
                // Reading ProcessName can throw for a process that exits during the scan, so such
                // processes are skipped.
                try
                {
                    if (p.ProcessName.ToLower() == ProcessName)
                    {
                        isRunning = true;//这个进程正在执行
                    }
                }
                catch
                {
                }
            }

            // Launches only if the file exists and no matching process is running; otherwise
            // nothing happens and no error is reported.
            if (System.IO.File.Exists(Mp3PlayerPath) && !isRunning)
            {
                //建议使用绝对路径
                //关键代码，启动教学新媒体播放器
                System.Diagnostics.Process.Start(Mp3PlayerPath);//启动外部程序
            }
        }

        /// <summary>
        /// 检查播放器进程，如果进程出现两次则关闭一次
        /// </summary>
        /// <param name="ProcessName">mp3播放器的进程名称不带.exe小写</param>
        public static void CheckPlayerFuntion(string ProcessName)
        {
            int process_num = 0;
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (p.ProcessName.ToLower() == ProcessName)
                    {
                        // The first match in enumeration order survives and every later match is
                        // killed, so three copies leave one; which copy survives depends on the
                        // order GetProcesses returns.
                        if (process_num > 0)
                            p.Kill();
                        process_num++;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 关闭播放器程序
        /// </summary>
        /// <param name="ProcessName">mp3播放器的进程名称不带.exe小写</param>
        public static void KillProcessFunction(string ProcessName)
        {
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (p.ProcessName.ToLower() == ProcessName)
                    {
                        // Kill failures, such as access denied or a process that already exited,
                        // are swallowed, so callers get no sign of which processes remain.
                        p.Kill();

                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// 恢复播放器设置
        /// </summary>
        public static void Repair()
        {
            //恢复注册表设置
            try
            {

                RegistryKey currentUser = Registry.CurrentUser;
                // Opens the key writable; if the key is missing, the method ends without changes.
                RegistryKey software = currentUser.OpenSubKey("SOFTWARE\\VelreRoEducation\\VelreRoEducation", true);
                if (software == null)
                {
                    return;
                }

                foreach (string regvalue in software.GetValueNames())
                {
                    // Uses a substring match, so any value name containing "Width" gets 1920,
                    // "Height" gets 1080 and "Fullscreen" gets 1; checks run in that order, so a
                    // name containing both "Width" and "Height" gets 1920.
                    if (regvalue.IndexOf("Width") >= 0)
                    {
                        //1920*1080
                        software.SetValue(regvalue, 1920);
                    }
                    else if (regvalue.IndexOf("Height") >= 0)
                    {
                        //1920*1080
                        software.SetValue(regvalue, 1080);
                    }
                    else if (regvalue.IndexOf("Fullscreen") >= 0)
                    {
                        //全屏
                        software.SetValue(regvalue, 1);
                    }
                }
                // Any exception in this block, including lack of write permission, is swallowed
                // silently.
                currentUser.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 发送lib端UDP消息
        /// </summary>
        /// <param name="msg">消息内容</param>
        /// <param name="port">接收端端口</param>
        public static void UDPSendMessage(string msg, int port)
        {

            //向服务器发送任意数据
            UdpClient udpClient = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 12345));
            // Encodes as UTF-16 to match the receiver's decoding; each call binds local port
            // 12345, so a send throws if that port is already in use.
            Byte[] sendData = Encoding.Unicode.GetBytes(msg);//向服务器发送数据。
            IPEndPoint remote = new IPEndPoint(IPAddress.Parse("127.0.0.1"), port);//声明并初始化一个远程主机实例，确认你要发送的IP和端口即服务器的IP和端口
            udpClient.Send(sendData, sendData.Length, remote);//调用UdpClient中的Send()方法，将消息发送到远程主机中，注意byte[]的长度限制是65535字节。
            udpClient.Close();
        }

        /// <summary>
        /// 关闭接口
        /// </summary>
        public static void Close() {
            // Resets the shared state first, so pollers see idx 0 even when no listener was
            // running.
            _message = "";
            idx = 0;
            IsRec = false;
            if (IsUdpcRecvStart)
            {
                thrRecv.Abort();
                udpcRecv.Close();
                IsUdpcRecvStart = false;
                //执行此语句后，本服务器无法再次接收到任何数据，如果需要再次接收数据，你需要再次初始化。
                //Close方法关闭本机上指定的远程主机的UDP连接。
                IsRec = false;
            }         
        }


    }



}
