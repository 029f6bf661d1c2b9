using System;
using System.ComponentModel;

using CT;


namespace BriveRex {
    /// <summary>
    /// This is an interface required to synthesiize an attached dependency property to appear to be assigned to
    /// instances encountered but not their target; In CTData, BriveRex Form Package Designer, and in hosting
    /// applications there really isn't any potential use for directly using such a shadow type Dependency Object,
    /// rather references to the actual dependency objects being shadowed is held in a hidden service type object
    /// that knows the full semantic coding of its statement and target.
    /// </summary>
    public interface IDependencyShadow {
        DependencyShadow general_dependencies {
            get;
        }
    }
}
