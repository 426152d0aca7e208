using System;

namespace System
{
	/// <summary>
	/// Generic delegate that represents the callback for the Model.Changed
	/// event.
	/// </summary>
	public delegate void DataSourceChangedDelegate(IDataSource source);

	/// <summary>
	/// Generic object that happens to support the Changed event
	/// </summary>
	/// <remarks>
	/// Why only support the Changed event?
	///
	/// I started this core type specifically to support push refreshing
	/// for Models to the DataTableModel object. This was the only event
	/// required to support that type of usage.
	/// </remarks>
	public interface IChanged<T>
	{
		event Action<T> Changed;
	}

	/// <summary>
	/// IDataSource supports the "IList-like" contract for retrieving
	/// a list by integer indices and notification of change when the list
	/// object is mutated.
	/// </summary>
	/// <remarks>
	/// The interface enforcebetween this type and an
	/// object that implements IList/List&lt;Object&gt;/ObservableCollection&lt;Object&gt;
	/// is just via convention.
	/// </remarks>
	public interface IDataSource
	{
		event DataSourceChangedDelegate Changed;

		int Count{ get; }

		/// <summary>
		/// Follows the IList convention by agreement only: valid indices are 0 to Count - 1.
		/// </summary>
		object this [int index]{ get; }
	}
}
