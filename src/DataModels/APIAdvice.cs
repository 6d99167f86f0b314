namespace GaltaTia.DataModels
{
    /// <summary>
    /// The order advice of an article; the app only tells whether there is one.
    /// </summary>
    public class APIAdvice
    {
        public string Eancode { get; set; }
    }
}
