using System;
using CMN;
using DBMapper;

namespace Claiming
{
    public class ClaimPackage
    {
        public enum Types { BASE, ADJUST, VOID }

        /// <summary>Adds a package row of the given type; its generated id is the next package number.</summary>
        public static uint Create(Types type)
        {
            using (var conn = Adapt.Open)
            {
                return Convert.ToUInt32(Mapper.Scalar(conn, null, "insert into kdcbilling.claim_package (Type, Created) values (@type, now()); select last_insert_id()", new { type = type.ToString() }));
            }
        }
    }
}
