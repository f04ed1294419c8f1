/*
 * Labels for three kinds of building-services run and five kinds of joints between segments.
 */
namespace ConvertMep
{
    internal enum MepKind { Pipe, Conduit, Duct }
    internal enum JunctionKind { Elbow, Tee, Cross, Straight, Fitting }
}
