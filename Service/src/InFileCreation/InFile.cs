/*
 * Base for tasks that each write one numbered text file for the host. A subclass constructor calls
 * BeginProcess to queue itself on the InFilesThread. There, Execute lets the subclass add lines
 * through Write, then writes them under a new name in the in-progress directory and moves the file
 * to a new name in the in-files directory, so a file appears there only after it is fully written.
 * Three counters are read once from Settings.txt when the class is first used and written back
 * after every increment, so numbering continues across restarts. They have no locks; Execute
 * asserts it runs on the InFilesThread.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.IO;
using Service.Logging;

namespace Service.InFileCreation
{
  abstract class InFile : WorkingThread.ITask
  {
    private static string _inFilePrefix = "NextInFileNumber=";
    private static string _inProgressFilePrefix = "NextInProgressFileNumber=";
    private static string _lineNumberPrefix = "NextLineNumber=";
    /// <summary>
    /// Static initializers run in textual order, so the prefix strings above are already set when
    /// these reads use them.
    /// </summary>
    private static int _nextInFileNumber = ReadNextInFileNumber();
    private static int _nextInProgressFileNumber = ReadNextInProgressFileNumber();
    private static int _nextLineNumber = ReadNextLineNumber();

    private StringBuilder _data = new StringBuilder();

    protected void BeginProcess()
    {
       WorkingThread.InFilesThread.AddTask(this);
    }

    private static String GetSettingsFileName()
    {
      return Path.Combine(FileManager.Instance.ConfFilesDirectory, "Settings.txt");
    }

    private static int ReadNextNumber(String prefix)
    {
      try
      {
        // Any failure, such as a missing file or a non-numeric value, yields 0, so numbering then
        // starts at 1.
        string[] settings = File.ReadAllLines(GetSettingsFileName());
        foreach(String setting in settings)
        {
          if(setting.StartsWith(prefix))
          {
            String number = setting.Substring(prefix.Length);
            // Only the first line with the prefix is used.
            return Int32.Parse(number);
          }
        }
      }
      catch
      {}
      return 0;
    }

    private static void WriteNextNumber(String prefix, int number)
    {
      try
      {
        String newData = string.Empty;
        String settingsFileName = GetSettingsFileName();
        if(File.Exists(settingsFileName))
        {
          String[] oldData = File.ReadAllLines(settingsFileName);
          foreach(String line in oldData)
          {
            // Rewrites the whole file, keeping every other line and putting this key last. For
            // example, with "NextLineNumber=5" and "NextInFileNumber=2" stored, writing line
            // number 6 gives "NextInFileNumber=2" then "NextLineNumber=6".
            if(!line.StartsWith(prefix))
              newData = newData + line + "\r\n";
          }
        }
        newData = newData + prefix + number.ToString();
        File.WriteAllText(settingsFileName, newData);
      }
      catch (Exception ex)
      {
        // Write failures do not propagate; Debug.Fail reports them only in debug builds.
        Debug.Fail(ex.ToString());
      }
    }

    private static int ReadNextLineNumber()
    {
      return ReadNextNumber(_lineNumberPrefix);
    }

    private static int ReadNextInFileNumber()
    {
      return ReadNextNumber(_inFilePrefix);
    }

    private static int ReadNextInProgressFileNumber()
    {
      return ReadNextNumber(_inProgressFilePrefix);
    }

    private static void WriteNextLineNumber(int val)
    {
      WriteNextNumber(_lineNumberPrefix, val);
    }

    private static void WriteNextInFileNumber(int val)
    {
      WriteNextNumber(_inFilePrefix, val);
    }

    private static void WriteNextInProgressNumber(int val)
    {
      WriteNextNumber(_inProgressFilePrefix, val);
    }

    private string GetFileName(string directory, ref int nextFileNumber)
    {
      int tries = 0;
      string inFileName;
      do
      {
        // Increments before use and skips names already taken. With the counter at 41 and
        // in000042.txt present, the result is in000043.txt and the counter is left at 43.
        inFileName = Path.Combine(directory, string.Format("in{0:D6}.txt", ++nextFileNumber));
        // Gives up after 999999 attempts; {0:D6} pads but does not truncate, so numbers past
        // 999999 print seven digits.
        if(++tries > 999999)
          throw new Exception("No more available file names for IN files. Cannot create a new file, clean the directory " + directory);
      }
      while(File.Exists(inFileName));
      return inFileName;
    }

    private string GetInFileName()
    {
      string result = GetFileName(FileManager.Instance.InFilesDirectory, ref _nextInFileNumber);
      // The counter is saved as soon as the name is chosen, before the file is written.
      WriteNextInFileNumber(_nextInFileNumber);
      return result;
    }

    private string GetInProgressFileName()
    {
      string result = GetFileName(FileManager.Instance.InProgressFilesDirectory, ref _nextInProgressFileNumber);
      WriteNextInProgressNumber(_nextInProgressFileNumber);
      return result;
    }

    private int GetNextLineNumber()
    {
      // After 999999999, the largest value that fits the nine-digit {0:D9} field, numbering wraps
      // back to 1.
      if(++_nextLineNumber > 999999999)
        _nextLineNumber = 1;
      WriteNextLineNumber(_nextLineNumber);
      return _nextLineNumber;
    }

    /// <summary>
    /// N channel  action      size       data  x  x  x  x   The data
    /// 9999 ch999 set   Configuration size 003           x  x ip  port udp  
    /// 9999 ch999 close           size 000
    /// 9999 ch999 in    data      size 003           x  x  x  x abc(CR)
    /// 9999 ch999 out   data      size 003           x  x  x  x abc(CR)
    /// 9999 ch999 define          size 014           x  x  x  x Channel and action
    /// 9999 ch999 send    file    size len           x  x  x  x filename
    /// 9999 ch999 receive file    size len           x  x  x  x filename
    /// 9999 ch999 onerror         size 002           x  x  x  x OK | EO
    /// 9999 ch999 input machine   size 013           x  x  x  x Input info
    /// 1234 12345678901234567890123456789012345678901234567890
    /// </summary>
    protected void Write(string channel, string action, string data)
    {
      // The line number is taken and saved when the line is built, not when the file is written,
      // so a failed write leaves a gap in line numbers.
      _data.AppendFormat("{0:D9} ", GetNextLineNumber());
      _data.Append(DateTime.Now.ToString("dd'/'MM'/'yy'  'HH':'mm':'ss'  '"));

      // Values longer than nine characters are not cut and push the later columns right; likewise,
      // a data length of 1000 or more prints four digits.
      _data.AppendFormat("{0,-9} ", channel);
      _data.AppendFormat("{0,-9} ", action);
      _data.AppendFormat("{0:D3}       ", data.Length);
      _data.Append("          ");
      _data.Append("          ");
      _data.Append("          ");
      _data.Append("          ");
      _data.Append(data);
      _data.AppendLine();
    }

    private void WriteToFile()
    {
      string inProgressFileName = GetInProgressFileName();
      // Written as ASCII, so characters outside that range are replaced with '?'.
      File.WriteAllText(inProgressFileName, _data.ToString(), Encoding.ASCII);
      // The final name is chosen only after the content is written; if the move fails, the
      // in-progress file stays where it is.
      File.Move(inProgressFileName, GetInFileName());
    }

    public void Execute()
    {
      WorkingThread.InFilesThread.AssertContext();
      try
      {
        // Any exception from collecting or writing goes to OnError, which subclasses may override.
        CollectData();
        WriteToFile();
      }
      catch(Exception ex)
      {
        OnError(ex);
      }
    }

    public virtual void OnError(Exception ex)
    {
      Log.Error(ex);
    }

    protected abstract void CollectData();
  }
}
