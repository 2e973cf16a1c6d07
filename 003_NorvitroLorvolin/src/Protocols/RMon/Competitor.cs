using System;
using System.Linq;

namespace Norvitro.Lorvolin.Protocols.RMon
{
  /// <summary>
  /// One competitor row, built from either the A or the COMP record layout.
  /// </summary>
  public class Competitor : RMonMessage, IRMonMessage
  {
    public string RegistrationNumber { get; set; } //Numero de registro
    public string Number { get; set; }
    /// <summary>
    /// Pads to at least two digits, e.g. "7" becomes "07"; throws when Number is null.
    /// </summary>
    public string NumberPadded { get { return Number.PadLeft(2, '0'); } }
    public string Transponder { get; set; }
    public string ClassNumber { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Brand { get; set; }
    public string Sponsor { get; set; } //Patrocinador
    public string RaceClass { get; set; }

    public int Position { get; set; }
    public int Laps { get; set; }
    public string LapTime { get; set; }
    public string TotalTime { get; set; }
    public int BestLap { get; set; }
    public string BestLapTime { get; set; }

    public bool IsRookie { get; set; }
    public bool IsEligiblePoints { get; set; }
    public bool IsStarred { get; set; }
    public string RawData { get; set; }

    /// <summary>
    /// Points eligibility defaults to true until a name marker says otherwise.
    /// </summary>
    public Competitor()
    {
      this.RmonType = RMonMessageType.A;
      this.IsEligiblePoints = true;
    }

    /// <summary>
    /// Any missing field or null name makes the whole body stop silently, leaving the properties
    /// set so far.
    /// </summary>
    public Competitor(string[] fields)
      : base(fields)
    {
      try
      {
        //Predeterminar propiedad no nulas
        this.IsEligiblePoints = true;

        //Asignar propiedades simples
        RegistrationNumber = fields[1];
        Number = fields[2];
        FirstName = fields[4];
        LastName = fields[5];
        // Empty and "---" both mean no brand; otherwise the brand is upper-cased.
        Brand = fields[6] != "" && fields[6] != "---" ? fields[6].ToUpper() : "";


        //Verificamos mensajes Rmon V6 y v7
        if (RmonType == RMonMessageType.A)
        {
          Transponder = fields[3];
          ClassNumber = fields[7];
        }
        else
          if (RmonType == RMonMessageType.COMP)
          {
            ClassNumber = fields[3];
            // "---" means no sponsor; slashes get spaces, e.g. "A/B" becomes "A / B".
            Sponsor = fields[7] != "---" ? fields[7].ToUpper() : "";
            if (!string.IsNullOrEmpty(Sponsor))
            {
              Sponsor = Sponsor.Replace("/", " / ");
            }
          }

        //# ROOKIE DRIVER: This driver will not be eligible to Rookie of the Year standings. 
        string char_separator = "#";
        // Name markers are checked on both names and removed, so the stored names hold only the
        // name text.
        if (LastName.Contains(char_separator) || FirstName.Contains(char_separator))
        {
          IsRookie = true;
          LastName = LastName.Replace(char_separator, "").Trim();
          FirstName = FirstName.Replace(char_separator, "").Trim();
        }

        //(i) NON-POINTS DRIVER: This driver will not be eligible to earn points in Driver or Team Standings.
        char_separator = "(i)";
        if (LastName.Contains(char_separator) || FirstName.Contains(char_separator))
        {
          IsEligiblePoints = false;
          LastName = LastName.Replace(char_separator, "").Trim();
          FirstName = FirstName.Replace(char_separator, "").Trim();
        }

        //@ CHAMPIONSHIP CHASE OR ELIMINATOR DRIVER: This driver would be kept separate from the regular points standings.
        char_separator = "@";
        // This marker is removed but sets no flag.
        if (LastName.Contains(char_separator) || FirstName.Contains(char_separator))
        {
          LastName = LastName.Replace(char_separator, "").Trim();
          FirstName = FirstName.Replace(char_separator, "").Trim();
        }

        //*	STARRED DRIVER: This driver will be highlighted in any standings or driver lists / tables.
        char_separator = "*";
        // Only a leading star on the first name sets IsStarred; a trailing star on the last name
        // is just removed.
        if (FirstName.StartsWith(char_separator))
        {
          IsStarred = true;
          FirstName = FirstName.Replace(char_separator, "").Trim();
        }

        if (LastName.EndsWith("*"))
        {
          LastName = LastName.TrimEnd('*');
        }
        if (Utils.HasValue(LastName))
        {
          LastName = LastName.Trim();
        }
        // A slash in the first name is treated as a shared entry: slashes are removed and the last
        // name is cleared.
        if (FirstName.Contains("/"))
        {
          FirstName = FirstName.Replace("/", "").Trim();
          LastName = "";
        }

        // Rebuilds the input as comma-joined text with a trailing comma, e.g. {"$A","5"} gives
        // "$A,5,".
        RawData = "";
        foreach (string field in fields)
        {
          RawData += field + ",";
        }


      }
      catch (Exception)
      { }
    }

    public override string GetId()
    {
      return RegistrationNumber;
    }
    public override void SetId(string value)
    {
      this.RegistrationNumber = value;
    }

  }
}
