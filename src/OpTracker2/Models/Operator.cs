namespace OpTracker2.Models
{
   /// <summary>
   /// Plain holder for the logged-in user's ID and name.
   /// </summary>
   public class Operator
    {
        /// <summary>
        /// Holds user login value
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Holds user login value
        /// </summary>
        public string Name { get; set; }

    }
}
