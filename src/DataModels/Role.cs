namespace GaltaTia.DataModels
{
    public class Role
    {
        public string RoleName { get; set; }
    }
}
