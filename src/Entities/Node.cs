namespace ValraNix.API.Entities
{
    public class Node
    {
        private string _name;
        private int _state;
        private string _stateStr;

        public string Name { get => _name; set => _name = value; }
        /// <summary>
        /// Nothing here keeps State and StateStr in step, so set both together.
        /// </summary>
        public int State { get => _state; set => _state = value; }
        public string StateStr { get => _stateStr; set => _stateStr = value; }
    }
}
