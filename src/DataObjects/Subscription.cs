/*
 * Plain data for a plan: user limit, message, free flag and price.
 */
namespace SyvaRa.DataObjects
{
    public class Subscription
    {
        public int MaxUserCount { get; set; }
        public string PlanMessage { get; set; }
        public bool IsFree { get; set; }
        public int Price { get; set; }
    }
}
