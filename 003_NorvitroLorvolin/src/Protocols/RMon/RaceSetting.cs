using System;

namespace Norvitro.Lorvolin.Protocols.RMon
{
  /// <summary>
  /// RMon "E" record holding a named setting and its value, keyed by the setting's description.
  /// </summary>
  public class RaceSetting : RMonMessage, IRMonMessage
  {
    public string Description { get; set; }
    public string Value { get; set; }

    public RaceSetting()
    {
      this.RmonType = RMonMessageType.E;
    }
    public RaceSetting(string[] fields)
      : base(fields)
    {
      // Missing fields leave Value, or both properties, null rather than throwing.
      try
      {
        this.Description = fields[1];
        this.Value = fields[2];
      }
      catch (Exception)
      { }
    }
    public override string GetId()
    {
      return Description;
    }
    public override void SetId(string value)
    {
      this.Description = value;
    }
  }
}
