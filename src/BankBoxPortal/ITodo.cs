/*
 * Declares a read-only to-do item: description, comment, satisfied flag, optional time noticed,
 * and an age string.
 */
using System;
using System.Xml.Linq;
using MeldeTro;
using XSession = System.Xml.Linq.XElement;
using XFolder = System.Xml.Linq.XElement;

namespace BankBoxPortal
{
    public interface ITodo
    {
        string Description { get; }
        string Comment { get; }
        bool Satisfied { get; }
        DateTime? Noticed { get; }
        string Age { get; }
    }
}
