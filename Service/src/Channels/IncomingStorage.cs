using System;
using Service.InFileCreation;

namespace Service.Channels
{
  class IncomingStorage
  {
    private const int MaxLength = 200;
    private string _data = string.Empty;
    private Channel _channel;

    public IncomingStorage(Channel channel)
    {
      _channel = channel;
    }

    public void Push(String data)
    {
      _data += data;
      FlushDataNormally();
    }

    public void Flush()
    {
      FlushDataNormally();
      FlushAllTheRest();
    }

    private void FlushDataNormally()
    {
      // Empty pieces between adjacent separators, as in "\r\n", produce no record because
      // FlushLineBySizePortions skips them.
      string[] cutData = _data.Split(new char[] { '\r', '\n', '\u0003' });
      for (int i = 0; i < cutData.Length-1; i++)
        FlushLineBySizePortions(cutData[i]);
      // With "ab\rcd", "ab" is emitted and "cd" is kept. A 450-character tail with no separator
      // emits two 200-character chunks and keeps the last 50.
      _data = FlushPortionsLongerThanMaxLength(cutData[cutData.Length-1]);
    }

    private void FlushLineBySizePortions(String line)
    {
      line = FlushPortionsLongerThanMaxLength(line);
      if (line.Length > 0)
        FlushLine(line);
    }

    private String FlushPortionsLongerThanMaxLength(String line)
    {
      while (line.Length > MaxLength)
      {
        FlushLine(line.Substring(0, MaxLength));
        line = line.Substring(MaxLength);
      }
      return line;
    }

    private void FlushLine(String line)
    {
      new IncomingDataDump(_channel, line);
    }

    private void FlushAllTheRest()
    {
      FlushLineBySizePortions(_data);
      _data = string.Empty;
    }
  }
}
