/*
 * A three-double value type with add, subtract, scale, dot, length and normalise.
 */
using System;

namespace Evnevan.Core.Cosmetics.Sky;

/// <summary>A small vector for the skybox painter.</summary>
public readonly record struct Vec(double X, double Y, double Z)
{
    public static Vec operator +(Vec a, Vec b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vec operator -(Vec a, Vec b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Vec operator *(Vec a, double k) => new(a.X * k, a.Y * k, a.Z * k);

    public double Dot(Vec other) => (X * other.X) + (Y * other.Y) + (Z * other.Z);

    public double Length => Math.Sqrt(Dot(this));

    /// <summary>
    /// This scales by the reciprocal of Length, so a zero vector gives NaN components.
    /// </summary>
    public Vec Normalized() => this * (1.0 / Length);
}
