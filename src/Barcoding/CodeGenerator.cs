/*
 * Builds barcode bar widths. BarEncoder takes the data, symbology and quiet-zone option through
 * its properties. encode() passes them to Code39 or to Code128Rendering and stores the returned
 * BarCodeResult along with the human-readable text. Data and BarcodeType must be set before
 * encode(), because it reads only the fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Code128Content = GenCode128.Code128Content;

namespace Barcoding
{
  public class BarCodeResult
  {
    public int[] barwidths
    {
      get { return bw;  }
    }
    public int MinimumPixelWidth = 0; // when more wide than tall, generally a horizontal bar.
    public int MinimumPixelHeight = 0;  // can come down to 1 with a vertical bar that's then stretched as wide wanted
    public bool startsBlack = true; 
    private int[] bw = new int[0];
    /// <summary>
    /// The first value is always kept. After that, a 0 is dropped and the value after it is added
    /// to the previous entry, so 2,1,0,3,1 becomes 2,4,1. A trailing 0 is dropped, and null gives
    /// an empty array.
    /// </summary>
    public void SetWidths(IEnumerable<int> i )
    {
      if (i == null)
      { bw = new int[0]; return; }

      List<int> lst = new List<int>();
      int mode = 0;
      foreach (int x in i)
      {
        if (mode == 0)
        {
          lst.Add(x);
          mode = 1;
        }
        else if (mode == 2)
        {
          int last = lst.Last() + x;
          lst.RemoveAt(lst.Count - 1);
          lst.Add(last);
          mode = 1;
        }
        else if (x == 0)
        { mode = 2; }
        else
          lst.Add(x);
      }
      bw = lst.ToArray();
    }
  }

  public class BarEncoder
  {

    // Barcode object
    public enum BarcodeEnum : int
    {
        Code39 = 0,
        Code128
    }

    string data;
    BarcodeEnum barcodeType;
    bool checkDigit;

    bool addquietzone = false;

    string humanText;

    BarCodeResult encodedData;

    public BarEncoder()
    {
    }

    // Contains the encoded information to be used
    // to generate the barcode
    public string Data
    {
      get { return this.data; }
      set { this.data = value; }
    }

    // Type of barcode
    public BarcodeEnum BarcodeType
    {
      get { return this.barcodeType; }
      set { this.barcodeType = value; }
    }

    // Do we add a check digit?
    public bool CheckDigit
    {
      // Code128 always reports true here whatever was set, while encode() passes the raw field to
      // Code39.
      get { return (barcodeType == BarcodeEnum.Code128) || this.checkDigit; }
      set { this.checkDigit = value; }
    }

    public bool AddQuiet
    {
      get { return this.addquietzone; }
      set { this.addquietzone = value; }
    }

    // Readable output
    public string HumanText
    {
      get { return this.humanText; }
      set { this.humanText = value; }
    }
    public BarCodeResult EncodedData
    {
      get { return this.encodedData; }
      set { this.encodedData = value; }
    }
    public void encode()
    {
      switch (this.barcodeType)
      {
        case BarcodeEnum.Code39:
          Code39 c = new Code39();
          this.encodedData = c.encode(this.data, this.checkDigit, this.addquietzone);
          this.humanText = c.getHumanText();
          break;
        // For Code128 the readable text is the input unchanged, and the check-digit setting is not
        // passed on.
        case BarcodeEnum.Code128:
          this.humanText = this.data;
          this.encodedData = GenCode128.Code128Rendering.MakeBarcodeImage(this.data,2,addquietzone);
          break;
        default:
          break;
      }
    }
  }
}
