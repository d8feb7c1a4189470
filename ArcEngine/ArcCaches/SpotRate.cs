namespace ArcEngine.ArcCaches {
    internal sealed class SpotRate {
        internal int[] SpotCnts { get; set; }   //counts of spots per minutes for the last 10 minutes
        /// <summary>
        /// Sums slots 0–9, excluding slot 10, times 10. For example, 12 spots gives 120.
        /// </summary>
        internal int Rate { get { int rate = 0; for (int i = 0; i < 10; i++) rate += SpotCnts[i]; return rate * 10; } }
        internal SpotRate() {
            SpotCnts = new int[11];
        }
        internal void MinuteMaintenance() {
            for (int i = 0; i < 10; i++) SpotCnts[i] = SpotCnts[i + 1]; SpotCnts[10] = 0;   //shift the last 10
        }
    }
}
