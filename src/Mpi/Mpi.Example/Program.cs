/*
 * Reads an optional interval count, shares rank 0's value through Broadcast, sums 4/(1+x²) at
 * interval midpoints on each rank, and adds the scaled partial sums on rank 0, which prints the
 * estimate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Mpi.Example
{
    /// <summary>
    /// Computes pi by the midpoint rule on every rank of the "Local" environment.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            int intervals = (args.Length > 0) ? int.Parse(args[0], CultureInfo.InvariantCulture) : 1000000;

            ProcessorGroup.Process("Local", delegate(IDictionary<string, Comm> comms)
            {
                Comm world = comms["World"];
                int n = (world.Rank == 0) ? intervals : 0;
                world.Broadcast<int>(0, ref n);

                double h = 1.0 / n;
                double sum = 0.0;
                // Ranks step by Size, so with Size 4 rank 1 takes intervals 1, 5, 9 and no
                // interval is counted twice.
                for (int i = world.Rank; i < n; i += world.Size)
                {
                    double x = h * (i + 0.5);
                    sum += 4.0 / (1.0 + x * x);
                }

                double pi = world.Reduce<double>(0, h * sum, (left, right) => left + right);
                if (world.Rank == 0)
                {
                    Console.WriteLine("pi is approximately {0:F16}, error {1:E3}", pi, Math.Abs(pi - Math.PI));
                }
            });
        }
    }
}
