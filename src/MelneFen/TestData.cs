/*
 * Supplies a fixed array of five sample contact rows through Current, filling the Address,
 * ContactStatus, Description and Selected values.
 */
namespace MelneFen
{
  public class TestItem
  {
    public bool Selected 
    {
       get; set; }
    
    public string ContactStatus {get;set;}
    public string Address
    {
        get; set;
    }
    public string Description
    {
      get; set;
    }
  }
  public class TestData
  {
    public TestItem[] Current
    {
      get { return c; }
    }
    /// <summary>
    /// The rows cover several cases: an INVALID status, one preselected row, two SubItem rows with
    /// no address, and an empty status.
    /// </summary>
    TestItem[] c=new TestItem[]{
      new TestItem{Address="somebody@nowhere.com", ContactStatus="INVALID", Description= "Mr. Nobody"},
      new TestItem{Address="alex.sample@agency.example", ContactStatus="Yes", Description="Alex Sample as Borrower, folder creator", Selected=true},
      new TestItem{ContactStatus = "SubItem", Description="Document needs E-Sign: Tax Transcript Request"},
      new TestItem{ContactStatus = "SubItem", Description="Document must be disclosed: Privacy Notice"},
      new TestItem{Address="jordan.doe@mail.example", ContactStatus = "", Description="Jordan Doe"} 
    };
  }
}
