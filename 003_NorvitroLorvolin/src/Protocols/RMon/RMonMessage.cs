/*
 * Base for every RMon record. The string[] constructor keeps the split fields, stores field 0 as
 * MessageID and derives RmonType from it with RMonFactory.GetRmonType. Id goes through the virtual
 * GetId and SetId, so each subclass chooses which field is its key, with MessageID as the fallback
 * here. GetTypeName maps the record type to a readable name.
 */
using System.Linq;

namespace Norvitro.Lorvolin.Protocols.RMon
{
  //Messages from RMon
  public class RMonMessage : IRMonMessage
  {
    /// <summary>
    /// Reads and writes go through the overridable pair, so subclasses whose SetId ignores the
    /// value make Id effectively read-only.
    /// </summary>
    public string Id
    {
      get
      {
        return this.GetId();
      }
      set
      {
        this.SetId(value);
      }
    }
    public string MessageID { get; set; }
    public string Message { get; set; }

    public RMonMessageType RmonType { get; set; }
    /// <summary>
    /// Kept for subclasses; null when built by the parameterless, type or id constructors.
    /// </summary>
    protected string[] fields = null;

    #region Constructors

    public RMonMessage()
    {
    }

    public RMonMessage(RMonMessageType type)
    {
      this.RmonType = type;
    }

    public RMonMessage(string id)
    {
      this.MessageID = id;
      this.RmonType = RMonFactory.GetRmonType(id);
    }

    /// <summary>
    /// Expects a non-null, non-empty array, because fields[0] is read without a check.
    /// </summary>
    public RMonMessage(string[] fields)
    {
      this.fields = fields;
      this.MessageID = fields[0];
      this.RmonType = RMonFactory.GetRmonType(this.MessageID);
    }
    #endregion

    public RMonMessageTypeNames GetTypeName()
    {
      switch (this.RmonType)
      {
        case RMonMessageType.none:
          return RMonMessageTypeNames.none;
        case RMonMessageType.F:
          return RMonMessageTypeNames.Heartbeat;
        case RMonMessageType.A:
          return RMonMessageTypeNames.Competitor;
        // The v6 A record and the v7 COMP record share one name.
        case RMonMessageType.COMP:
          return RMonMessageTypeNames.Competitor;
        case RMonMessageType.B:
          return RMonMessageTypeNames.RaceDescription;
        case RMonMessageType.C:
          return RMonMessageTypeNames.RaceClass;
        case RMonMessageType.E:
          return RMonMessageTypeNames.RaceSetting;
        case RMonMessageType.G:
          return RMonMessageTypeNames.RaceUpdate;
        case RMonMessageType.H:
          return RMonMessageTypeNames.Qualifying;
        case RMonMessageType.I:
          return RMonMessageTypeNames.Init;
        case RMonMessageType.J:
          return RMonMessageTypeNames.Passing;
        // Enum values outside the listed ones also map to none.
        default:
          return RMonMessageTypeNames.none;
      }
    }

    public virtual string GetId()
    {
      return MessageID;
    }
    public virtual void SetId(string value)
    {
      MessageID = value;
    }
  }
}
