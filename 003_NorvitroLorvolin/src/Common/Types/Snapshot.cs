/*
 * Describes a saved state named by Name, which Id aliases, with Created set to local time on
 * construction; SnapshotDrivers adds a driver list, which stays null until assigned.
 */
using System;
using System.Collections.Generic;

namespace Norvitro.Lorvolin.Common.Types
{
    public class Snapshot
    {
        public string Id { get { return this.Name; } set { this.Name = value; } }
        public string Name { get; set; }
        public DateTime Created { get; set; }
        public string RaceName { get; set; }
        public string Description { get; set; }

        public Snapshot()
        {
            this.Created = DateTime.Now;
        }
    }

    public class SnapshotDrivers : Snapshot
    {
        public List<DriverInfo> Drivers { get; set; }
    }
}
