/*
 * An XmlSerializer model of the VM files (*.bstk) and the manager file (BstkGlobal.xml). Only the
 * elements and attributes the installer reads or edits are named as members, and every class
 * derives from BstkNode so that anything else is captured and written back on serialization.
 * Attributes are held as strings, so their text round-trips unchanged, and each list starts empty
 * rather than null.
 */
namespace BrilaLix.renviNo.InstallerUtils
{
	using System.Collections.Generic;
	using System.Xml;
	using System.Xml.Serialization;

	/// <summary>
	/// Keeps the elements and attributes that the model does not name, so that a rewritten file
	/// loses none of them.
	/// </summary>
	public abstract class BstkNode
	{
		/// <summary>
		/// Receives every attribute of this element that no member binds, and is null when there
		/// are none.
		/// </summary>
		[XmlAnyAttribute]
		public XmlAttribute[] OtherAttributes;

		/// <summary>
		/// Receives every child element that no member binds, so rewriting the file keeps them.
		/// </summary>
		[XmlAnyElement]
		public XmlElement[] OtherElements;
	}

	/// <summary>
	/// The root of both a VM file (*.bstk, with a Machine) and the manager file (BstkGlobal.xml,
	/// with a Global).
	/// </summary>
	[XmlRoot("VirtualBox", Namespace = "http://www.virtualbox.org/")]
	public class VirtualBox : BstkNode
	{
		/// <summary>
		/// A given file holds only one of Machine and Global. The other stays null, and a null
		/// member is left out when the object is serialized again.
		/// </summary>
		public Machine Machine;

		public Global Global;
	}

	public class Machine : BstkNode
	{
		[XmlAttribute("uuid")]
		public string Uuid;

		public MediaRegistry MediaRegistry;

		public Hardware Hardware;

		public StorageControllers StorageControllers;
	}

	public class MediaRegistry : BstkNode
	{
		public HardDisks HardDisks;

		/// <summary>
		/// Kept as raw XML instead of being modelled, so the whole DVDImages element is read and
		/// written unchanged.
		/// </summary>
		[XmlAnyElement("DVDImages", Namespace = "http://www.virtualbox.org/")]
		public XmlElement DVDImages;
	}

	public class HardDisks : BstkNode
	{
		/// <summary>
		/// Holds the top-level disks only; their differencing children nest inside each HardDisk's
		/// HardDisk1 list.
		/// </summary>
		[XmlElement("HardDisk")]
		public List<HardDisk> HardDisk = new List<HardDisk>();
	}

	public class HardDisk : BstkNode
	{
		[XmlAttribute("uuid")]
		public string Uuid;

		[XmlAttribute("location")]
		public string Location;

		[XmlAttribute("format")]
		public string Format;

		[XmlAttribute("type")]
		public string Type;

		/// <summary>
		/// The child (differencing) disks, nested HardDisk elements.
		/// </summary>
		[XmlElement("HardDisk")]
		public List<HardDisk> HardDisk1 = new List<HardDisk>();
	}

	public class Hardware : BstkNode
	{
		public Boot Boot;
	}

	public class Boot : BstkNode
	{
		[XmlElement("Order")]
		public List<Order> Order = new List<Order>();
	}

	public class Order : BstkNode
	{
		[XmlAttribute("device")]
		public string Device;
	}

	public class StorageControllers : BstkNode
	{
		[XmlElement("StorageController")]
		public List<StorageController> StorageController = new List<StorageController>();
	}

	public class StorageController : BstkNode
	{
		[XmlAttribute("name")]
		public string Name;

		[XmlAttribute("type")]
		public string Type;

		[XmlAttribute("PortCount")]
		public string PortCount;

		[XmlAttribute("useHostIOCache")]
		public string UseHostIOCache;

		[XmlAttribute("Bootable")]
		public string Bootable;

		[XmlAttribute("IDE0MasterEmulationPort")]
		public string IDE0MasterEmulationPort;

		[XmlAttribute("IDE0SlaveEmulationPort")]
		public string IDE0SlaveEmulationPort;

		[XmlAttribute("IDE1MasterEmulationPort")]
		public string IDE1MasterEmulationPort;

		[XmlAttribute("IDE1SlaveEmulationPort")]
		public string IDE1SlaveEmulationPort;

		[XmlElement("AttachedDevice")]
		public List<AttachedDevice> AttachedDevice = new List<AttachedDevice>();
	}

	public class AttachedDevice : BstkNode
	{
		[XmlAttribute("type")]
		public string Type;

		[XmlAttribute("port")]
		public string Port;

		[XmlAttribute("device")]
		public string Device;

		public Image Image;
	}

	public class Image : BstkNode
	{
		[XmlAttribute("uuid")]
		public string Uuid;
	}

	public class Global : BstkNode
	{
		public MachineRegistry MachineRegistry;
	}

	public class MachineRegistry : BstkNode
	{
		/// <summary>
		/// One entry per registered VM, each pairing its uuid attribute with its src attribute.
		/// </summary>
		[XmlElement("MachineEntry")]
		public List<MachineEntry> MachineEntry = new List<MachineEntry>();
	}

	public class MachineEntry : BstkNode
	{
		[XmlAttribute("uuid")]
		public string Uuid;

		[XmlAttribute("src")]
		public string Src;
	}
}
