// Stand-in for the maker's framework, which can't be had here: only the members the provider calls.
using System;

namespace GALREVAN.Framework.Entities
{
    public class RequestUser
    {
        public Guid UserId { get; set; }
        public string UserName { get; set; }
    }
}
