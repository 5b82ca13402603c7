using System;

namespace valranix.Entities
{
    /// <summary>
    /// A department read from a directory source (DepartmentModel), offered as a group filter.
    /// Two departments with the same Id and Name are equal, so lists can skip duplicates with Contains.
    /// </summary>
    public class Department
    {
        private string _id;
        private string _name;

        public Department()
        {
        }

        public Department(string id, string name)
        {
            _id = id;
            _name = name;
        }

        public string Id { get => _id; set => _id = value; }
        public string Name { get => _name; set => _name = value; }

        public override bool Equals(object obj)
        {
            Department other = obj as Department;
            if (other == null)
            {
                return false;
            }
            return string.Equals(_id, other._id, StringComparison.Ordinal)
                && string.Equals(_name, other._name, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(_id, _name);
        }
    }
}
