namespace GaltaTia.DataModels
{
    public class Replacement
    {
        public string ReplacementEancode { get; set; }
    }
}
