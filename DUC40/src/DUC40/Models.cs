/*
 * Declares a callback shape for clicked notifications and a set of display states.
 */
using System;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace DUC40
{
	public delegate void NotificationClickedEventDelegate (Notification notification);

	public enum VisualStateEnum
	{
		/// <summary>
		/// Zero is an enum's default, so an unassigned state reads as Invalid.
		/// </summary>
		Invalid = 0,
		Error = 1,
		Progress = 2,
		Good = 3
	}
}
