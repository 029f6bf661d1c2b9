/*
 * Converts objects to and from JSON text, optionally indented.
 */
using CTData ;

namespace BriveRex
{
  public interface IJSON
  {
    T Deserialize<T>(string s) ;
    string Serialize(object o, bool indented = false) ;
  }
}
