/*
 * Holds a reduced per-car record for display, copied from a DriverInfo by Build.
 */
namespace Norvitro.Lorvolin.Common.Types
{
    /// <summary>
    /// Reduced car record. Build copies the driver's chip and headshot URLs.
    /// </summary>
    public class DriverNumbers
    {
        public string CarNumber { get; set; }
        public string NumberPadded
        {
            // Pads CarNumber to two characters, e.g. "5" becomes "05"; null or empty gives "".
            get { return (string.IsNullOrEmpty(this.CarNumber)) ? "" : this.CarNumber.PadLeft(2, '0'); }
        }
        public int Position { get; set; }
        public string DisplayName { get; set; }
        public string DisplayNameShort { get; set; }
        public string Filename { get; set; }
        public string FileChip { get; set; }
        public string FileHeadshot { get; set; }
        public string UrlChip { get; set; }
        public string UrlHeadshot { get; set; }

        /// <summary>
        /// CarNumber comes from driver.Id, which is the registration number; FileChip and
        /// FileHeadshot stay null, and the copy does not follow later changes to the driver.
        /// </summary>
        public static DriverNumbers Build(DriverInfo driver)
        {
            return new DriverNumbers()
            {
                CarNumber = driver.Id,
                Position = driver.Position,
                DisplayName = driver.DisplayName,
                DisplayNameShort = driver.DisplayNameShort,
                Filename = driver.Filename,
                UrlChip = driver.UrlChip,
                UrlHeadshot = driver.UrlHeadshot
            };
        }
    }
}
