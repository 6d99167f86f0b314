namespace GaltaTia.DataModels
{
    public class Supplier
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
    }
}
