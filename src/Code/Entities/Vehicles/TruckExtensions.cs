namespace MyAirshipMod
{
    using Mafi;
    using Mafi.Core.PathFinding.Goals;
    using Mafi.Core.Vehicles.Jobs;
    using Mafi.Core.Vehicles.Trucks;

    internal static class TruckExtensions
    {
        /// <summary>
        /// Sends the truck to the given tile: a goal at the tile and a navigation job toward it.
        /// </summary>
        public static void GoTo(this Truck truck, Tile2i target, VehicleGoalsFactory goalsFactory, NavigateToJob.Factory navJobFactory)
        {
            navJobFactory.EnqueueJob(truck, goalsFactory.CreateGoal(target));
        }
    }
}
