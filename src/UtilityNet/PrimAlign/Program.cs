/*
 * Aligns two weighted networks by running a PageRank-style random walk over one combined graph and
 * writing out the cross-network pairs that score high. Three tab-separated edge files are read.
 * Names are mapped to matrix indices. The intra-network and cross-similarity matrices are each
 * row-normalized and stacked into one block matrix. The stationary visit probabilities then weight
 * each cross-similarity entry, and entries at or above a threshold go to the output file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using MathNet.Numerics.LinearAlgebra;

namespace PrimAlign
{
    static class Program
    {
        static void Main(string[] args)
        {
            try
            {

                /* Read edgefiles */

                var net1 = File.ReadAllLines(args[0]).Select(n => n.Split('\t')).Select(n => new { A = n[0], B = n[1], C = n.Length > 2 ? double.Parse(n[2], CultureInfo.InvariantCulture) : 1 }).ToList();
                var net2 = File.ReadAllLines(args[1]).Select(n => n.Split('\t')).Select(n => new { A = n[0], B = n[1], C = n.Length > 2 ? double.Parse(n[2], CultureInfo.InvariantCulture) : 1 }).ToList();
                // The cross-similarity file requires its third field; a line with only two fields
                // throws, and the catch below prints usage.
                var net0 = File.ReadAllLines(args[2]).Select(n => n.Split('\t')).Select(n => new { A = n[0], B = n[1], C = double.Parse(n[2], CultureInfo.InvariantCulture) }).ToList();


                // Names from the similarity file are included, so a node with only cross links
                // still gets an index.
                var proteins1 = net1.Select(n => n.A).Concat(net1.Select(n => n.B)).Concat(net0.Select(n => n.A)).Distinct().ToList();
                var proteins2 = net2.Select(n => n.A).Concat(net2.Select(n => n.B)).Concat(net0.Select(n => n.B)).Distinct().ToList();

                var proteinmap1 = proteins1.Select((n, i) => new { i, n }).ToDictionary(n => n.n, n => n.i);
                var proteinmap2 = proteins2.Select((n, i) => new { i, n }).ToDictionary(n => n.n, n => n.i);


                /* Create edge matrices */

                Matrix<double> A = Matrix<double>.Build.SparseOfIndexed(proteins1.Count, proteins1.Count, net1.Select(n => new Tuple<int, int, double>(proteinmap1[n.A], proteinmap1[n.B], n.C)).Concat(net1.Select(n => new Tuple<int, int, double>(proteinmap1[n.B], proteinmap1[n.A], n.C))));
                Matrix<double> B = Matrix<double>.Build.SparseOfIndexed(proteins2.Count, proteins2.Count, net2.Select(n => new Tuple<int, int, double>(proteinmap2[n.A], proteinmap2[n.B], n.C)).Concat(net2.Select(n => new Tuple<int, int, double>(proteinmap2[n.B], proteinmap2[n.A], n.C))));
                Matrix<double> C = Matrix<double>.Build.SparseOfIndexed(proteins1.Count, proteins2.Count, net0.Select(n => new Tuple<int, int, double>(proteinmap1[n.A], proteinmap2[n.B], n.C)));
                // Cubing spreads similarities apart: 0.9 becomes 0.729, but 0.5 drops to 0.125.
                Matrix<double> CT = C.Transpose(); C.PointwisePower(3, C); CT.PointwisePower(3, CT);

                // Applied to 1/rowSums: a row summing to 0 gives infinity, and setting it to 0
                // leaves an all-zero row instead of a non-finite value.
                Func<Vector<double>, Vector<double>> ZeroDivisionsToZero = vector =>
                {
                    vector.MapInplace(n => double.IsInfinity(n) ? 0 : n);
                    return vector;
                };

                Matrix<double> D1 = Matrix<double>.Build.DiagonalOfDiagonalVector(ZeroDivisionsToZero(1 / A.RowSums()));
                Matrix<double> D2 = Matrix<double>.Build.DiagonalOfDiagonalVector(ZeroDivisionsToZero(1 / B.RowSums()));
                Matrix<double> DC1 = Matrix<double>.Build.DiagonalOfDiagonalVector(ZeroDivisionsToZero(1 / C.RowSums()));
                Matrix<double> DC2 = Matrix<double>.Build.DiagonalOfDiagonalVector(ZeroDivisionsToZero(1 / CT.RowSums()));
                
                A = D1.Multiply(A);
                B = D2.Multiply(B);
                C = DC1.Multiply(C);
                CT = DC2.Multiply(CT);

                // Block layout [[A, C], [CT, B]]: the first proteins1.Count indices are network-1
                // nodes, and the rest are network-2 nodes.
                Matrix<double> AC = A.Append(C).Stack(CT.Append(B));
                // After the earlier normalizations, a row holds up to two parts that each sum to
                // 1. A node with both kinds of links has a sum of 2, so each of its weights is
                // halved.
                Matrix<double> DAC = Matrix<double>.Build.DiagonalOfDiagonalVector(ZeroDivisionsToZero(1 / AC.RowSums()));
                AC = DAC.Multiply(AC); 


                /* Random walk */

                double P = 0.85;
                Matrix<double> E = Matrix<double>.Build.Sparse(1, AC.RowCount, 1);
                // Column flag marking dangling rows (sum 0), whose probability mass is spread
                // uniformly each step.
                Matrix<double> Q = Matrix<double>.Build.SparseOfColumnArrays(new[] { AC.RowSums().Select(n => n == 0 ? 1.0 : 0.0).ToArray() });
                Matrix<double> p0 = Matrix<double>.Build.Sparse(1, AC.RowCount, 1.0 / AC.RowCount);
                double delta = 1; int iteration = 0;
                // Stops when the L2 change falls below 1e-5, or after 200 iterations.
                while (delta >= 0.00001 && (++iteration) <= 200)
                {
                    Matrix<double> x = p0.Clone();
                    // The scalar p0·Q is dangling mass; with 1−P added, it is teleported evenly
                    // over all nodes through E/n.
                    Matrix<double> g = P * p0 * AC + (P * p0 * Q + 1 - P) * E / AC.RowCount;
                    p0 = g / g.Row(0).L1Norm();
                    delta = (x - p0).Row(0).L2Norm();
                    Console.WriteLine("Delta: " + delta);
                }

                // R[i,j] combines p_i·C[i,j] with p_j·CT[j,i]. Multiplying by the node count makes
                // a uniform distribution score 1 per unit weight.
                var R = (Matrix<double>.Build.DiagonalOfDiagonalVector(p0.Row(0, 0, A.RowCount)) * C + CT.Transpose() * Matrix<double>.Build.DiagonalOfDiagonalVector(p0.Row(0, A.RowCount, B.RowCount)))
                    * p0.ColumnCount;

                // With exactly four arguments the threshold is 0.75; otherwise the fifth argument
                // is parsed.
                var Rn = from n in R.EnumerateIndexed()
                         where n.Item3 >= (args.Length == 4 ? 0.75 : double.Parse(args[4], CultureInfo.InvariantCulture))
                         select string.Format("{0}\t{1}\t{2}", proteins1[n.Item1], proteins2[n.Item2], n.Item3);

                File.WriteAllLines(args[3], Rn);


            }
            catch (Exception ex)
            {
                // Any failure, including missing arguments, prints the message followed by usage.
                Console.WriteLine(string.Format("{0}\r\n\r\nRun the program as:  PrimAlign.exe (net1-file) (net2-file) (sim-file) (output-file) [score-threshold]\r\nSee README.txt for more details.", ex.Message));
            }
        }

    }
}
