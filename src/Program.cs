/*
 * Keeps MinerHelper processes running: at startup it records the PIDs of running instances, or
 * launches one if none exists, then starts a timer that checks every 2 seconds. Each check
 * compares the recorded PIDs in mhPID with the live processes, moves vanished ones into missingPID
 * and relaunches the program with "--start" for each, recording the new PID. The two lists are
 * shared by Main and the timer handler, and every step is written to the console and to
 * logs/watchlog.txt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Timers;

namespace MinerHelper.watcher
{
    class Program
    {
        /// <summary>
        /// Holds PIDs seen gone but not yet replaced; an entry stays until a relaunch for it
        /// succeeds, so it is retried on later ticks.
        /// </summary>
        static List<int> missingPID = new List<int>();

        //PID du processus Miner Helper
        static List<int> mhPID = new List<int>();

        //Timer
        private static System.Timers.Timer timer;

        static void startTimer()
        {
            // Stopping the previous timer first keeps two timers from ticking into the same lists.
            if (timer!=null) {
                timer.Stop();
                writeLog("Redémarrage de la vérification du processus");
            }
            // Replacing the list drops any relaunches still pending.
            missingPID = new List<int>();
            timer = new System.Timers.Timer();
            // 2000 ms between checks; AutoReset is true by default, so ticks repeat until stopped.
            timer.Interval = 2000;
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        // One writer at a time: ticks and Main may log together, and each call reopens the file.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void writeLog(string log)
        {
            Console.WriteLine(log);
            // Append mode creates the file if absent, but the logs folder must already exist,
            // which Main ensures before the first write.
            StreamWriter sw = new StreamWriter(File.Open("logs/watchlog.txt",FileMode.Append,FileAccess.Write));
            sw.WriteLine(log);
            sw.Flush();
            sw.Close();
            sw = null;
        }


        //Évènement de vérification du processus
        // A tick that runs past the interval overlaps the next one; one tick at a time keeps the PID lists whole.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            //Récupérer les instances de Miner Hepler
            Process[] mhProcess = Process.GetProcessesByName("MinerHelper");

            bool isFound = false;
            // Loops over a copy because mhPID.Remove inside the loop would break enumeration of
            // the list itself.
            foreach (int pid in new List<int>(mhPID))
            {
                isFound = false;
                // Example: mhPID {10, 20} with live processes {20}: PID 10 is not found, so it
                // moves to missingPID and mhPID becomes {20}.
                for (int i=0;i<mhProcess.Length;i++)
                {
                    if (mhProcess[i].Id==pid) {
                        isFound = true;
                        break;
                    }
                }
                if (!isFound) {
                    missingPID.Add(pid);
                    mhPID.Remove(pid);
                }
            }

            if (missingPID.Count>0) {
                writeLog("-----------------------------------");
                writeLog("["+DateTime.Now.ToString()+"]");
                writeLog("-----------------------------------");
                writeLog("\nLe(s) processus suivant(s) est/sont manquant(s):\n");
                // Copy again, since entries are removed while looping.
                foreach (int pid in new List<int>(missingPID))
                {
                    writeLog("Process #"+pid);
                    writeLog("Tentative de redémarrage du processus...");
                    // One launch per missing PID; the new PID joins mhPID so the next tick watches
                    // it instead of the old one.
                    Process p = startMH();
                    if (p!=null) {
                        writeLog("Process redémarrer nouveau PID: #" + p.Id + "\n");
                        mhPID.Add(p.Id);
                        // Releases only this handle; the Id was already read and the launched
                        // process keeps running.
                        p.Dispose();
                        missingPID.Remove(pid);
                    }
                }
            }
        }

        //Test si le processus est actif
        static bool isProcessWorking()
        {
            bool result = false;
            Process[] p = Process.GetProcessesByName("MinerHelper");
            // True when at least one process named MinerHelper exists.
            if (p.Length>0) result = true;
            p = null;
            return result;
        }

        //Démarrer le processus
        static Process startMH()
        {
            Process procStart = new Process();
            procStart.StartInfo.FileName = "MinerHelper.exe";
            // Every launched instance gets the "--start" argument.
            procStart.StartInfo.Arguments = "--start";
            writeLog("Lancement du processus...");
            procStart.Start();
            return procStart;
        }

        static void Main(string[] args)
        {

            Console.Title = "Miner Helper Watcher v0.0.1a";
            // Created before the first writeLog call, since File.Open does not create folders.
            if (!Directory.Exists("logs")) Directory.CreateDirectory("logs");
            writeLog("============================");
            writeLog("=   Miner Helper Watcher   =");
            writeLog("=      Version 0.0.1a      =");
            writeLog("============================\n\n");

            writeLog("Vérification de la présence du processus MinerHelper.exe...");

            // The name is given without the ".exe" extension.
            Process[] mhInstances = Process.GetProcessesByName("MinerHelper");
            if (mhInstances.Length > 0)
            {
                writeLog("Nombre de processus détectés: " + mhInstances.Length);
                mhPID.Clear();
                foreach (Process p in mhInstances)
                {
                    writeLog("La surveillance du processus #" + p.Id.ToString() + " démarre");
                    mhPID.Add(p.Id);
                }
                startTimer();
            }
            else
            {
                //Processus non trouvé, on va le démarrer
                writeLog("Aucun processus trouvé");
                writeLog("Préparation du démarrage du processus...");
                Process p = startMH();
                if (p!=null) {
                    writeLog("Démarrage du processus #" + p.Id);
                    mhPID.Clear();
                    mhPID.Add(p.Id);
                    p.Dispose();
                    startTimer();
                }
            }

            writeLog("\n\nAppuyez sur Ctrl+C pour arrêter la surveillance.\n\n");

            // Keeps Main from returning; the timer ticks on pool threads that end with the
            // process, so Ctrl+C is the way out.
            while (true)
            {
            }
        }
    }
}
