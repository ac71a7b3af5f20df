/*
 * Base for tablet apps: Awake finds the parent tablet, which supplies the mode and receives header
 * as its title on each enable.
 */
using Zensatra.Interfaces;
using Zensatra.UI;

namespace Zensatra.Tablet.Apps
{
	public class TabletAppBase : UIStackContent
	{
		protected ITablet tablet;

		protected TabletMode mode
		{
			get => tablet.GetMode();
		}

		protected virtual void Awake()
		{
			tablet = GetComponentInParent<ITablet>();
		}

		protected virtual void OnEnable()
		{
			tablet.SetHeaderTitle(header);
		}
	}
}
