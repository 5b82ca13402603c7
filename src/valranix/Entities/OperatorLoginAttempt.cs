/*
 * Pairs an Operator with a string Id and a try counter; nothing here increments the counter, so
 * callers must.
 */
using ValraNix.API.Entities;

namespace valranix.Entities
{
    public class OperatorLoginAttempt
    {
        private string _Id;
        private Operator _Opera;
        /// <summary>
        /// Starts at 0 on a new instance.
        /// </summary>
        private int _NumberOfTry;

        public string Id { get => _Id; set => _Id = value; }
        public Operator Opera { get => _Opera; set => _Opera = value; }
        public int NumberOfTry { get => _NumberOfTry; set => _NumberOfTry = value; }
    }
}
