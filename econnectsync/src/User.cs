using System;
using System.Collections.Generic;

namespace econnect.sync
{
    /// <summary>
    /// A user of the cloud service, as the API lists it.
    /// </summary>
    public class User
    {
        public string Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public bool IsActive { get; set; }
        public int LanguageId { get; set; }
        public string PhoneNumber { get; set; }
        public string WorkerCode { get; set; }
        public DateTime Updated { get; set; }
        public List<string> Claims { get; set; } = new List<string>();
    }
}
