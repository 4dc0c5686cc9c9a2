/*
 * Defines a class with only a parameterless constructor that does nothing.
 */
using System.Windows.Forms;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;
using CMN;

namespace Billing.Services
{
    public class ComboboxService
    {
        public ComboboxService()
        {
        }
    }
}
