/*
 * Builds the Cartesian product of a list of lists by recursion. Each result row takes one item
 * from each inner list, in the inner lists' order. A null or empty outer list yields no rows.
 */
using System; 
using System.Collections.Generic;
using System.Linq;

namespace DataImport {
  public static class Combinatoric<T> {
    public static List<List<T>> GetCombinatoric(List<List<T>> lol)
       {
        if (lol == null || !lol.Any()) return new List<List<T>>();
        else if (lol.Count() == 1) 
          return lol.First().Select(f => new List<T>() { f } ).ToList();
        else {
          List<T> flist = lol.First();
          List<List<T>> remains = lol.Skip(1).ToList();
          // The first list's items are combined with the product of the remaining lists. For
          // example, [[a,b],[1,2]] gives [a,1],[a,2],[b,1],[b,2]. Any empty inner list makes the
          // whole result empty.
          List<List<T>> trail = GetCombinatoric(remains);
          return flist.SelectMany(f => 
                      trail.Select(slist => {
                         List<T> k = new List<T>(slist); 
                         k.Insert(0, f);
                         return k;
                       })).ToList();          
        }
      }
  }
}
