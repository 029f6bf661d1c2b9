/*
 * Builds a fixed list of four waivable items, one for each display case. The first is an
 * acknowledgement still to be acknowledged and the second one already acknowledged. The third is a
 * fake issue with no proposed waiver, so WaiverValid is false. The fourth has a waiver and a long
 * comment to exercise text wrapping.
 */
using System;
using System.Collections.Generic;
using BriveRex;

namespace DralaLio
{
  public class waivertestdata
  {
    public List<IWaivable> IssueItems { get; private set; }

    public waivertestdata()
    {
      IssueItems = new List<IWaivable>();

      IssueItems.Add(new Acknowledgement() { FullComment = "You must acknowlege this statement." });
      IssueItems.Add(new Acknowledgement() { FullComment = "This is what it looks like when you've acknowleged a statement.", Acknowledged = true });
      IssueItems.Add(new FakeIssue() { FullComment = "This is a fake issue. It has not had any proposed waiver entered yet.", Noticed = new DateTime(2013, 9, 23), Expected = new DateTime(2013, 9, 16) });
      IssueItems.Add(new FakeIssue() { FullComment = "This is a fake issue. It HAS been addressed. In addition we have a lot of text in its comment so that we can see how well the wrap works.", Noticed = new DateTime(2013, 9, 22), Expected = new DateTime(2013, 9, 15), ProposedWaiver = "Because I felt like it. and because there isn't any good reason against it." });
    }
  }
}
