/*
 * Turns one RMon text line into a typed message. ToRMon splits the line into unquoted fields,
 * GetRmonType reads the record tag in the first field, and a switch builds the matching subclass,
 * whose constructor reads its own field positions. Lines with an unknown or missing tag give null.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using ServiceStack.Text;

namespace Norvitro.Lorvolin.Protocols.RMon
{
  public class RMonFactory
  {
    public static RMonMessageType GetRmonType(string field)
    {
      // The first character is dropped before matching, so a tag needs at least two characters;
      // "$F" and "$f" both map to F.
      if (string.IsNullOrEmpty(field) || field.Length < 2)
        return RMonMessageType.none;
      RMonMessageType type = RMonMessageType.none;
      // Tags outside the listed cases leave the type as none.
      switch (field.Substring(1).ToUpper())
      {
        case "F":
          type = RMonMessageType.F;
          break;
        case "A":
          type = RMonMessageType.A;
          break;
        case "COMP":
          type = RMonMessageType.COMP;
          break;
        case "B":
          type = RMonMessageType.B;
          break;
        case "C":
          type = RMonMessageType.C;
          break;
        case "E":
          type = RMonMessageType.E;
          break;
        case "G":
          type = RMonMessageType.G;
          break;
        case "H":
          type = RMonMessageType.H;
          break;
        case "I":
          type = RMonMessageType.I;
          break;
        case "J":
          type = RMonMessageType.J;
          break;
      }
      return type;
    }
    public static IRMonMessage ToRMon(string message)
    {
      if (string.IsNullOrEmpty(message))
        return null;

      IRMonMessage msg = null;
      // Split on the commas outside quotes, then each field is unquoted, so a quoted comma stays
      // in its value.
      string[] rawFields = Regex.Split(message, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)").Select(Utils.Destringify).ToArray();
      switch (GetRmonType(rawFields[0]))
      {
        case RMonMessageType.F:
          msg = new Heartbeat(rawFields);
          break;
        // Both A (v6) and COMP (v7) build Competitor, which reads different field positions
        // depending on the RmonType the base constructor derived.
        case RMonMessageType.A: //RMon v6 competitor
          msg = new Competitor(rawFields);
          break;
        case RMonMessageType.COMP: //RMon v7 competitor
          msg = new Competitor(rawFields);
          break;
        case RMonMessageType.B:
          msg = new RaceDescription(rawFields);
          break;
        case RMonMessageType.C:
          msg = new RaceClass(rawFields);
          break;
        case RMonMessageType.E:
          msg = new RaceSetting(rawFields);
          break;
        case RMonMessageType.G:
          msg = new RaceUpdate(rawFields);
          break;
        case RMonMessageType.H:
          msg = new Qualifying(rawFields);
          break;
        case RMonMessageType.I:
          msg = new Init(rawFields);
          break;
        case RMonMessageType.J:
          msg = new Passing(rawFields);
          break;
      }

      // Null when the tag matched no case.
      return msg;
    }
  }
}
