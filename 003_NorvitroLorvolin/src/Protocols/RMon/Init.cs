/*
 * RMon "I" record holding a time from field 1, unquoted, and a date from field 2 as given.
 */
namespace Norvitro.Lorvolin.Protocols.RMon
{
  public class Init : RMonMessage, IRMonMessage
  {
    public string Date { get; set; }

    public string Time { get; set; }

    public Init()
    {
      this.RmonType = RMonMessageType.I;
    }
    public Init(string[] fields)
      : base(fields)
    {
      // No guard here, so fewer than three fields throws out of the constructor.
      this.Time = Utils.Destringify(fields[1]);
      this.Date = fields[2];
    }
  }
}
