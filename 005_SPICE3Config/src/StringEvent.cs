using System;
namespace SPICE3Config
{
  /// <summary>
  /// Event data that holds a single name string.
  /// </summary>
  public class StringEvent : EventArgs
  {
    /// <summary>
    /// Name has no access modifier, so it is private and only this class can read it.
    /// </summary>
    string Name { get; set; }

    public StringEvent(string name)
    {
      Name = name;
    }
  }
}
