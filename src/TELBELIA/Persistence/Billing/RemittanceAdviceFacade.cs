using System.Data;
using DBMapper;
using TELBELIA.DomainModel.Billing;

namespace TELBELIA.Persistence.Billing
{
    public class RemittanceAdviceFacade
    {
        public static RemittanceAdviceFacade Instance { get; } = new RemittanceAdviceFacade();

        /// <summary>
        /// Inserts the header and sets its Id.
        /// </summary>
        public void Save(IDbConnection conn, IDbTransaction tr, RemittanceAdvice r)
        {
            Mapper.Insert(r, conn, tr);
        }
    }
}
