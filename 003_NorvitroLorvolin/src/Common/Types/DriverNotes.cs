/*
 * Carries per-driver note text along with identity and filename in two shapes; the second has no
 * brand or display name and uses a lower-case id.
 */
namespace Norvitro.Lorvolin.Common.Types
{
    public class DriverNotes
    {
        public string Id { get; set; }
        public string registrationNumber { get; set; }
        /// <summary>
        /// displayName is just firstName; lastName is not included.
        /// </summary>
        public string displayName { get { return this.firstName; } }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string brand { get; set; }
        public string notes1 { get; set; }
        public string notes2 { get; set; }
        public string filename { get; set; }
    }

    public class DriverNotes2
    {
        public string id { get; set; }
        public string registrationNumber { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string notes1 { get; set; }
        public string notes2 { get; set; }
        public string filename { get; set; }
    }
}
