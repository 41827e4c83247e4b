/*
 * Opens a new connection in the constructor, so each instance holds its own open connection,
 * exposed through a read-only property.
 */
using Telerik.Windows.Controls;

namespace LanraNex
{
   public class SearchModel
   {
      private readonly SysproConnection _Connection;

      public SearchModel()
      {
         _Connection = new SysproConnection();
         _Connection.Open();
      }

      public SysproConnection SysproConnection
      {
         get { return _Connection; }
      }

      public object AppStrings { get; private set; }
   }
}
