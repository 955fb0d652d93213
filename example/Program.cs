using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

/// <summary>
/// Does the calling program's part: lists sheets, reads a sheet, and exports a tab-separated text
/// file, printing what each call returns.
/// </summary>
public class Program
{
    static int exports = 0;

    public static void Main(string[] args)
    {
        new OpenExcel().TestDLLExists();
        switch (args[0])
        {
            case "sheets":
                Console.WriteLine(new OpenExcel().GetSheetNames(args[1]));
                break;
            case "read":
                Console.WriteLine(new OpenExcel().ReadOpenedExcelFileSAX(args[1], args[2], args[3], args[4], args[5].Length > 0 ? args[5][0] : '\0',
                                                                         bool.Parse(args[6]), bool.Parse(args[7]), bool.Parse(args[8])));
                break;
            case "export":
                Console.WriteLine(Export(args[1], args[2], args[3], args[4], args[5]));
                break;
        }
    }

    /// <summary>
    /// Streams the text file's lines to ExportOpenXMLExcel through the named map, on a thread of this
    /// process: the first block holds the header and the first data line, each later block one line.
    /// </summary>
    public static string Export(string textFile, string book, string sheet, string formats, string dateFormat)
    {
        int pid = Process.GetCurrentProcess().Id;
        int indo = Interlocked.Increment(ref exports);
        string names = pid + "_" + indo;
        string result = null;
        using (MemoryMappedFile map = MemoryMappedFile.CreateNew("sharedmap_" + names, 1 << 20))
        using (EventWaitHandle threadReadDone = new EventWaitHandle(false, EventResetMode.AutoReset, "threadreaddone_" + names))
        using (EventWaitHandle mainWriteDone = new EventWaitHandle(false, EventResetMode.AutoReset, "mainwritedone_" + names))
        using (MemoryMappedViewStream view = map.CreateViewStream())
        using (BinaryReader text = new BinaryReader(File.OpenRead(textFile)))
        {
            Thread call = new Thread(() => result = new OpenExcel().ExportOpenXMLExcel(book, sheet, formats, dateFormat, pid, indo));
            call.Start();
            // The call may fail before it reads, or while it reads: then it ends without a signal.
            bool ReaderReady()
            {
                while (!threadReadDone.WaitOne(100))
                {
                    if (!call.IsAlive)
                        return false;
                }
                return true;
            }
            byte[] characters = new byte[256];
            string line = text.ReadLine(ref characters);
            int blockLines = 2;
            while (line != null && ReaderReady())
            {
                view.Position = 0;
                for (int lines = 0; line != null && lines < blockLines; lines++)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
                    view.Write(bytes, 0, bytes.Length);
                    line = text.ReadLine(ref characters);
                }
                view.WriteByte(0);
                mainWriteDone.Set();
                blockLines = 1;
            }
            if (ReaderReady())
            {
                view.Position = 0;
                view.Write(new byte[2], 0, 2);
                mainWriteDone.Set();
            }
            call.Join();
        }
        return result;
    }
}
