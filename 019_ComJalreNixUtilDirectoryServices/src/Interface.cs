namespace Com.JalreNix.Util.DirectoryServices
{
	/// <summary>
	/// Interface for all AD object
	/// </summary>
	public interface IADObject
	{
		/// <summary>
		/// Returns the AdsPath of this object
		/// </summary>
		string AdsPath { get; }

		/// <summary>
		/// Like AdsPath, but without scheme prefix
		/// </summary>
		string Path { get; }

		/// <summary>
		/// Returns the name of this object
		/// </summary>
		string Name { get; }

		/// <summary>
		/// The category of the object
		/// </summary>
		ADCategory Category { get; }

		/// <summary>
		/// returns true, if there exists at least one child for an object, - otherwise false
		/// </summary>
		bool HasChildren { get; }

		/// <summary>
		/// The parent object
		/// </summary>
		ADObject Parent { get; }

		/// <summary>
		/// Returns the domain name from AdsPath
		/// </summary>
		string Domain { get; }

		/// <summary>
		/// Returns true if Category == IsADObject
		/// </summary>
		bool IsADObject { get; }
	}

	/// <summary>
	/// Interface for a user
	/// </summary>
	public interface IUser : IADObject, ISid, ISAMAccount
	{
		/// <summary>
		/// The last name of the user
		/// </summary>
		string LastName { get; }

		/// <summary>
		/// The first name of the user
		/// </summary>
		string FirstName { get; }
	}

	/// <summary>
	/// Interface for all objects with SID
	/// </summary>
	public interface ISid
	{
		/// <summary>
		/// The SID
		/// </summary>
		string SID { get; }
	}

	/// <summary>
	/// Interface for all objects with sAMAccountName
	/// </summary>
	public interface ISAMAccount
	{
		/// <summary>
		/// The sAMAccountName
		/// </summary>
		string SAMAccountName { get; }
	}

	/// <summary>
	/// Interface for computer
	/// </summary>
	public interface IComputer : IADObject, ISid, ISAMAccount
	{
		/// <summary>
		/// The DNSHostName of the computer
		/// </summary>
		string DNSHostName { get; }
	}

	/// <summary>
	/// Interface for a group
	/// </summary>
	public interface IGroup : IADObject, ISid, ISAMAccount
	{
	}

	/// <summary>
	/// Interface for an organizational unit
	/// </summary>
	public interface IOU : IADObject
	{
	}

	/// <summary>
	/// Interface for a print queue
	/// </summary>
	public interface IPrintQueue : IADObject
	{
	}
}
