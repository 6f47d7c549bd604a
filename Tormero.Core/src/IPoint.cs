/*
 * Declares a point carrying both planar and geodetic coordinates, a document key, name,
 * description and read-only code, plus conversion to display item lists.
 */
using System;
using System.Collections.Generic;

namespace Tormero.Core
{
    public interface IPoint : ILocation, IGeodeticLocation
    {
        #region Properties
        String DocumentKey { get; set; }
        String Name { get; set; }
        String Description { get; set; }
        String Code { get; }
        #endregion

        #region Methods
        List<DisplayItem> ToDisplayItemList();
        List<List<DisplayItem>> ToDisplayItemListCollection();
        #endregion
    }
}
