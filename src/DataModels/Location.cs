namespace GaltaTia.DataModels
{
    public class Location
    {
        public string Code { get; set; }
    }
}
