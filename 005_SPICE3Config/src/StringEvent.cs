using System;
namespace SPICE3Config
{
  /// <summary>
  /// Event data that holds a single name string.
  /// </summary>
  public class StringEvent : EventArgs
  {
    /// <summary>
    /// The name passed to the constructor, for handlers to read.
    /// </summary>
    public string Name { get; set; }

    public StringEvent(string name)
    {
      Name = name;
    }
  }
}
