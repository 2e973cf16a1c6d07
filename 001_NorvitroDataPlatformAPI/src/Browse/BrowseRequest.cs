/*
 * Holds a browse request's type filter. SelectType is a comma-separated list of class names, kept
 * as a lowercase list that decides which result types may be returned and is copied into follow-up
 * link URLs. An empty SelectType permits every type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvitro.DataPlatform.API.Types;

using ServiceStack;

namespace Norvitro.DataPlatform.API.Browse
{
  public class BrowseRequest : OpenSearchable
  {
    public string ReturnClassName { get; set; }
    private string _selectType;
        
    public string SelectType { 
      get {
        return _selectType;
      }
      // The value must be non-null. The list is rebuilt on every set, and entries are not trimmed,
      // so "Market, Ticker" yields "market" and " ticker".
      set {
        _selectType = value;
        SelectTypeList.Clear();
        SelectTypeList.AddRange(value.ToLower().Split(','));
      }
    }

    private List<string> _selectTypeList;
    public List<string> SelectTypeList {
      get {
        if (_selectTypeList == null) {
          _selectTypeList = new List<string>();
        }
        return _selectTypeList;
      }
    }

    /// <summary>
    /// determins if the current request is permitted to return objects of the specified 
    /// type.
    /// </summary>
    public bool CanReturnResults(string returnClassName = null)
    {
      // With no argument, ReturnClassName is tested instead. Both sides are compared in lowercase,
      // so SelectType "Market,Ticker" lets "TICKER" through.
      if (returnClassName.HasValue())
      {
        return !SelectType.HasValue() || (returnClassName.HasValue() && SelectTypeList.Contains(returnClassName.ToLower()));
      }
      return !SelectType.HasValue() || (ReturnClassName.HasValue() && SelectTypeList.Contains(ReturnClassName.ToLower()));
    }

    public bool CanReturnResults(List<string> returnClassNameList)
    {
      returnClassNameList = returnClassNameList.ConvertAll(c => c.ToLower());
      // True when no filter is set, or when any listed name matches a filter entry.
      return !SelectType.HasValue() || (returnClassNameList != null && returnClassNameList.Count > 0 && SelectTypeList.Intersect(returnClassNameList).Any());
    }

    public string BuildRelationLinkURL(string url)
    {
      if (SelectType.HasValue())
      {
        // Appends the filter exactly as it was set. For example, "/api/browse/sports" becomes
        // "/api/browse/sports?SelectType=Market,Security", and a URL that already has a query gets
        // "&" instead.
        url += url.Contains("?") ? "&" : "?";
        url += "SelectType=" + SelectType;
      }
      return url;
    }
  }
}
