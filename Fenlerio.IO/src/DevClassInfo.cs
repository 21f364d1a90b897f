/*
 * Holds a device class code with its description and two icon ids, and derives a text key from the
 * class code's high byte.
 */
using System;

namespace Fenlerio.IO
{
	internal class DevClassInfo
	{

		public ushort DeviceClass;
		public string Description;
		public IconEnum SelectedImageId;
		public IconEnum UnselectedImageId;

		public DevClassInfo()
		{
			this.DeviceClass = 0x00;
			this.Description = "WEIUSB Compatible Devices";
			this.SelectedImageId = IconEnum.IconProdAcc;
			this.UnselectedImageId = IconEnum.IconProdAcc;
		}

		public DevClassInfo(UInt16 dc, string desc, IconEnum imgSel, IconEnum imgUnsel)
		{
			this.DeviceClass = dc;
			this.Description = desc;
			this.SelectedImageId = imgSel;
			this.UnselectedImageId = imgUnsel;
		}

		public string ClassKey  
		{
			get
			{
				return MakeClassKey(this.DeviceClass);
			}

		}

		public static string MakeClassKey(ushort dc)
		{
			// The mask keeps only the high byte, so 0x1234 becomes 0x1200 and the key is
			// "CLASS_1200", shared by every code from 0x1200 to 0x12FF.
			return string.Format("CLASS_{0:X4}", dc & 0xFF00);
		}
	}
}
