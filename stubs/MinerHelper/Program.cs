// Stand-in for MinerHelper.exe: says that it started, with its arguments, then runs until it is ended.
using System;
using System.Threading;

Console.WriteLine("MinerHelper (stand-in) started: " + string.Join(" ", args));
Thread.Sleep(Timeout.Infinite);
