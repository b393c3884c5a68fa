/*
 * Records a channel error as a single line with action "error" in a new in-file. It queues itself
 * from its constructor, and its OnError discards failures, so an error that cannot be written is
 * not logged.
 */
using System;
using Service.Logging;

namespace Service.InFileCreation
{
  class Error : InFile
  {
    private string _channel;
    private string _error;

    public Error(string channel, string error)
    {
      _channel = channel;
      _error = error;
      BeginProcess();
    }

    protected override void CollectData()
    {
      Write(_channel, "error", _error);
    }

    public override void OnError(Exception ex)
    {}
  }
}
