/*
 * Deletes files, either at once or after a delay, and reads a whole file into memory.
 * DeleteFileAsyn starts a MyTimer that carries the path. When it fires, DeleteFileDelegate reads
 * the path back from the sender and passes it to DeleteFile.
 */
using System.IO;
using System.Timers;
using Quantum.FrameWorkCore.WebUI.UDF;

namespace SCM.WMS7.Service.Common
{
    public class FileHelper
    {
        /// <summary>
        /// 延时后删除文件
        /// </summary>
        /// <param name="delaySencods">延时多久删除</param>
        /// <param name="fileFullPath">文件路径</param>
        public static void DeleteFileAsyn(double delaySencods, string fileFullPath)
        {
            // The delay is given in seconds and the timer interval is in milliseconds, so 2.5
            // becomes 2500.
            System.Timers.Timer timer = new MyTimer(1000 * delaySencods, DeleteFileDelegate);
            MyTimer myTmier = timer as MyTimer;
            myTmier.filePath = fileFullPath;
            timer.Start();
        }
        /// <summary>
        /// The path travels on the timer itself, so one static handler serves every pending
        /// deletion.
        /// </summary>
        private static void DeleteFileDelegate(object sender, ElapsedEventArgs e)
        {
            MyTimer myTmier = sender as MyTimer;
            string fileFullPath = myTmier.filePath;
            DeleteFile(fileFullPath);
        }
        /// <summary>
        /// 删除指定文件
        /// </summary>
        /// <param name="fileFullPath">文件路径</param>
        public static void DeleteFile(string fileFullPath)
        {
            // A path that does not exist is ignored, so deleting twice or after another process
            // does nothing.
            if (File.Exists(fileFullPath))
            {
                File.Delete(fileFullPath);
            }
        }
        /// <summary>
        /// The buffer is sized from the stream length and filled by one Read call; the stream is
        /// closed in finally even when opening or reading throws.
        /// </summary>
        public static byte[] ReadFile(string fileFullPath)
        {
            FileStream stream = null;
            byte[] myByte = null;
            try
            {
                stream = new FileStream(fileFullPath, FileMode.Open);
                myByte = new byte[stream.Length];
                stream.Read(myByte, 0, myByte.Length);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            return myByte;
        }
    }
}
