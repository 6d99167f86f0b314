using System.Collections.Generic;

namespace GaltaTia.DataModels
{
    public class APIUser
    {
        public string Name { get; set; }
        public List<string> Roles { get; set; }
    }
}
