/*
 * Physician and user shapes. The view models carry the generated id back to callers. The add
 * models are mapped by Dapper.Contrib to the physician and users tables and have no key, so every
 * property is inserted. Access rights are eACL flags, which PermissionList turns into names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper.Contrib.Extensions;

namespace WebPortal.Types
{
    public class PhysicianViewModel
    {
        public int id { get; set; }
        public string code { get; set; }
        public string upin { get; set; }
    }

    [Table("physician")]
    public class PhysicianAddModel
    {
        public string code { get; set; }
        public string upin { get; set; }
        public string lastName { get; set; }
        public string firstName { get; set; }
        public string middleName { get; set; }
        public bool enabled { get; set; }
    }

    public class UserViewModel
    {
        public int id { get; set; }
        public string code { get; set; }
        public WebPortalUser.PermissionList Permissions { get; set; }
    }

    [Table("users")]
    public class UserAddModel
    {
        public bool enabled { get; set; }
        public string code { get; set; }
        public string lastName { get; set; }
        public string firstName { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string homePage { get; set; }
        public WebPortalUser.eACL acl { get; set; }
    }

    public class WebPortalUser
    {
        /// <summary>
        /// Values are powers of two so rights combine with |; Access_WPortal | Access_WPie_Mgmt is
        /// 5.
        /// </summary>
        [Flags]
        public enum eACL
        {
            Access_WPortal = 1,
            Access_Wpie = 2,
            Access_WPie_Mgmt = 4
        }

        /// <summary>
        /// Names of the permissions a user has.
        /// </summary>
        public class PermissionList : List<string>
        {
            /// <summary>
            /// Names every defined flag set in acl_, in enum order: 5 gives Access_WPortal and
            /// Access_WPie_Mgmt, and 0 gives an empty list since no defined flag is 0.
            /// </summary>
            public static PermissionList FromAcl(eACL acl_)
            {
                var list = new PermissionList();
                list.AddRange(Enum.GetValues<eACL>().Where(p => acl_.HasFlag(p)).Select(p => p.ToString()));
                return list;
            }
        }
    }
}
