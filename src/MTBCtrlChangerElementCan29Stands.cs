/*
 * Changer element subclass that adds no behavior of its own beyond what its base class provides.
 */
using System.Collections;

namespace ZENLELIO.MTB.MicControl
{
  public class MTBCtrlChangerElementCan29Stands : MTBCtrlChangerElement
  {
    public MTBCtrlChangerElementCan29Stands(MTBCtrlChanger changer, int position)
      : base(changer, position)
    {
    }

    /// <summary>
    /// Chains to the two-argument constructor, so base setup runs once with the same changer and
    /// position.
    /// </summary>
    public MTBCtrlChangerElementCan29Stands(MTBCtrlChanger changer, int position, Hashtable descriptors)
      : this(changer, position)
    {

    }
	}
}
