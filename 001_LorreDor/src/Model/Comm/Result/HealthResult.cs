/*
 * Reports the outcome of a health check. Success attaches the HealthDTO with status true, while
 * Error leaves Health null and sets status false. Both pass the description to StatusResult.
 */
using LorreDor.Model.Comm.DTO;

namespace LorreDor.Model.Comm.Result
{
    public class HealthResult : StatusResult
    {
        public HealthDTO Health { get; set; }

        public HealthResult(bool status, string description) : base(status, description)
        {

        }

        public static HealthResult Success(HealthDTO health, string description = "")
        {
            return new HealthResult(true, description) { Health = health };
        }

        public static HealthResult Error(string description = "")
        {
            return new HealthResult(false, description);
        }
    }
}
