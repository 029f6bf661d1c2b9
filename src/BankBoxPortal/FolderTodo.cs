/*
 * Holds a to-do tied to a folder id. It counts as satisfied whenever no noticed time is set, and
 * its age text comes from ITodoExtension.ageof.
 */
using System;
using CT;

namespace BankBoxPortal
{
    public class FolderTodo : ITodo
    {
        public Guid Folder { get; set; }
        public string Description { get; set; }
        public string Comment { get; set; }
        public DateTime? Noticed { get; set; }

        public bool Satisfied
        {
            get
            {
                // Clearing Noticed marks the item satisfied, and setting any time reopens it.
                return !Noticed.HasValue;
            }
        }

        public string Age
        {
            get
            {
                return ITodoExtension.ageof(this);
            }
        }
    }
}
