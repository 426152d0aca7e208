/*
 * Enumerates three device kinds, leaving each member's value implicit.
 */
using System.Xml.Serialization;


namespace Base
{
	public enum DeviceClass
	{
		Desktop,
		Tablet,
		Phone
	}
}
