/*
 * Runs each OpenMp3Player operation once, in a fixed order, against the player executable and
 * process name passed on the command line, and prints the resulting state after each step. The UDP
 * listener on 9966 is started first so that the later "play|ok" sent to that same port can raise
 * idx. Fixed sleeps and a bounded poll give asynchronous steps time to take effect before counts
 * are printed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using GallaVia;

namespace Example
{
    class Program
    {
        /// <summary>
        /// 用法: example 播放器路径 进程名称
        /// </summary>
        static void Main(string[] args)
        {
            // Both arguments are required; with fewer, indexing throws before anything starts.
            string path = args[0];
            string name = args[1];

            OpenMp3Player.StartUDP();
            Console.WriteLine("StartUDP: listening on 127.0.0.1:9966");

            OpenMp3Player.OpenMp3PlayerFuntion(path, name);
            // Half a second lets the launched process appear before GetProcessesByName counts it.
            Thread.Sleep(500);
            Console.WriteLine("OpenMp3PlayerFuntion: {0} running", Process.GetProcessesByName(name).Length);

            OpenMp3Player.UDPSendMessage("play|ok", 9966);
            // Polls at most 50 times, 100 ms apart (about 5 s), and stops as soon as idx leaves 0.
            for (int i = 0; i < 50 && OpenMp3Player.idx == 0; i++)
                Thread.Sleep(100);
            Console.WriteLine("UDPSendMessage: idx {0}, _message {1}", OpenMp3Player.idx, OpenMp3Player._message);

            OpenMp3Player.CheckPlayerFuntion(name);
            Console.WriteLine("CheckPlayerFuntion: {0} running", Process.GetProcessesByName(name).Length);

            OpenMp3Player.Repair();
            Console.WriteLine("Repair: done");

            OpenMp3Player.KillProcessFunction(name);
            Thread.Sleep(500);
            Console.WriteLine("KillProcessFunction: {0} running", Process.GetProcessesByName(name).Length);

            OpenMp3Player.Close();
            Console.WriteLine("Close: idx {0}, _message \"{1}\"", OpenMp3Player.idx, OpenMp3Player._message);
        }
    }
}
