/*
 * Overrides the Hyper-V guest OS scalability template so its default network ranges come from a
 * fixed list of eleven address ranges instead of the base calculation. Nothing else in the base
 * template is changed.
 */
using EvveVex.SmartDeployment.Templates.GuestOs;
using System;
using System.Net;

namespace EvveVex.SmartDeployment.Templates.Test
{
    public class HypervGuestOsScalabilityTestTemplate : HypervGuestOsScalabilityTemplate
    {
        protected override Tuple<IPAddress, byte>[] GetDefaultNetRanges(int netCount)
        {
            // The list holds three /29 ranges (8 addresses each) followed by eight /24 ranges (256
            // addresses each), in the order shown.
            return new Tuple<IPAddress, byte>[]
            {
                    // Blade Inband.
                    new Tuple<IPAddress, byte>(IPAddress.Parse("172.31.65.144"), 29),
                    // Blade Storage 1.
                    new Tuple<IPAddress, byte>(IPAddress.Parse("172.31.65.128"), 29),
                    // Blade Storage 2.
                    new Tuple<IPAddress, byte>(IPAddress.Parse("172.31.65.136"), 29),
                    // Data.
                    new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.1.0"), 24),
                    new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.2.0"), 24),
                    new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.3.0"), 24),
                    new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.4.0"), 24),
                    new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.5.0"), 24),
                    new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.6.0"), 24),
                    new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.7.0"), 24),
                    new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.8.0"), 24)
            };
        }
    }
}
