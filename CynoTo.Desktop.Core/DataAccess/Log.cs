/*
 * Appends timestamped debug entries to a text file, creating the file first when it does not
 * exist.
 */
using System;
using System.IO;

namespace CynoTo.Desktop.DataAccess
{
    public static class Log
    {
        public static void WriteLine(string msg, string tag = "Tag")
        {
            try
            {
                var filePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Database.DbFilePath), "requestsDump.txt");
                filePath = @"D:\CynoToFormularyDebug\requestsDump.txt";
                if (!File.Exists(filePath))
                {
                    // Create a file to write to. 
                    File.Create(filePath).Dispose();
                }
     
                using (FileStream fs = new FileStream(filePath, FileMode.Append)) 
                {
                    using (StreamWriter w = new StreamWriter(fs)) 
                    {
                        // Each entry is a blank line, then "timestamp | tag", then the message and
                        // another blank line. The tag defaults to "Tag", and Append mode keeps
                        // earlier entries.
                        w.WriteLine(Environment.NewLine + "{0}" + " | " + "{1}" + Environment.NewLine +"{2}" + Environment.NewLine, DateTime.Now, tag, msg);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
