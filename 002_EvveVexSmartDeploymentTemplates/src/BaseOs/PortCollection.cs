/*
 * Gives a live view of one server's ports, reading the owning configuration's NIC and FC arrays on
 * each call rather than copying them once.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvveVex.SmartDeployment.Templates.BaseOs
{
    public class PortCollection
    {
        private Configuration _config;
        private int _serverIndex;

        public PortCollection(Configuration config, int serverIndex)
        {
            _config = config;
            _serverIndex = serverIndex;
        }

        public List<PortConfiguration> GetList()
        {
            // NICs come first and FC ports after them, and Cast lets the two element types join in
            // one new list.
            return _config.NicConfiguration[_serverIndex].Cast<PortConfiguration>().Concat(_config.FcConfiguration[_serverIndex]).ToList();
        }

        public List<PortConfiguration> GetListFoundBySSV()
        {
            return GetList().Where(port => port.IsFoundBySSV).ToList();
        }
    }
}
