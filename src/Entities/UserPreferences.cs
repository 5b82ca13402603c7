/*
 * Defines a name/value pair type and a preferences record. The record is keyed by operator id,
 * type and identifier and keeps its settings in a string-to-string dictionary with a LastModified
 * stamp.
 */
using System;
using System.Collections.Generic;


namespace ValraNix.API.Entities
{
	/// <summary>
	/// Both values are free strings with no checks.
	/// </summary>
	public class UserPreferenceProperty
	{
		private string _propname;
		private string _propvalue;

		public string PropertyName
		{
			get
			{
				return _propname;
			}
			set
			{
				_propname = value;
			}
		}

		public string PropertyValue
		{
			get
			{
				return _propvalue;
			}
			set
			{
				_propvalue = value;
			}
		}
	}

	public class UserPreferences : BaseEntity
	{
		private string _operatorid;
		private string _type;
		private string _identifier;
		/// <summary>
		/// Starts null. With the default comparer, keys are case-sensitive, and assigning to an
		/// existing key replaces its value instead of adding a duplicate.
		/// </summary>
		private Dictionary<string, string> _userpreferencemap;
		private DateTime _lastmodified;

		public string OperatorId
		{
			get
			{
				return _operatorid;
			}
			set
			{
				_operatorid = value;
			}
		}
		public string Type
		{
			get
			{
				return _type;
			}
			set
			{
				_type = value;
			}
		}
		public string Identifier
		{
			get
			{
				return _identifier;
			}
			set
			{
				_identifier = value;
			}
		}
		public Dictionary<string, string> UserPreferencePropertyMap
		{
			get
			{
				return _userpreferencemap;
			}
			set
			{
				_userpreferencemap = value;
			}
		}
		public DateTime LastModified
		{
			get
			{
				return _lastmodified;
			}
			set
			{
				_lastmodified = value;
			}
		}
	}
}
