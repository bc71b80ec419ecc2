/*
 * Reads a procedure path from a binary stream into a list of elements linked in both directions,
 * and offers helpers over the procedure's two transition dictionaries. Deserialization reads a
 * count and builds each element with the supplied constructor. Each element then reads its own
 * fields, is linked to its predecessor and is stamped with the location of the procedure's
 * airport. The last element points onward to the caller's finalNextElement, so separately read
 * paths can be chained. Other helpers choose a transition dictionary from an element's flag,
 * append to the common path, and list transition keys or combined full IDs.
 */
using System.Collections.Generic;
using System.IO;
using lorriRo;

namespace lorriRo
{
    public partial class ArincDB
    {
        // ReSharper disable once InconsistentNaming
        public abstract partial class Procedure<T> : IProcedure
            where T : ProcedureElement
        {
            // Public methods
            #region PUBLIC METHODS

            protected ProcedurePath<T> _DeserializeProcedurePath(
               String5 id,
               Procedure<T> proc,
               BinaryReader reader,
               System.Func<T> elementConstructor,
               ProcedureElement finalNextElement)
            {
                // prev holds the last element read; it stays null when the count is zero, so no
                // links are made and finalNextElement is left unattached.
                T prev = null;
                Coordinate apLocation;
                // The airport is looked up once, before the loop, and its location is given to
                // every element of the path.
                var ap = NavDB.Find.AirportByCode(proc.AirportId);
                apLocation = ap.Location;
                var count = reader.ReadInt32();
                var waypoints = new List<T>(count);
                for (var i = 0;i < count;++i)
                {
                    var t = elementConstructor();
                    t.Deserialize(reader);

                    waypoints.Add(t);
                    t.PreviousElement = (ProcedureElement)prev;
                    t.AirportLocation = apLocation;

                    // Linking example: for three elements a, b and c, a gets a null predecessor,
                    // a.NextElement becomes b once b is read, and b.NextElement becomes c.
                    if (prev != null)
                    {
                        prev.NextElement = (ProcedureElement)t;
                    }
                    prev = t;
                }

                if (prev != null)
                {
                    // The tail is hooked to finalNextElement; in the example above, this sets
                    // c.NextElement.
                    prev.NextElement = finalNextElement;
                }

                return _pathConstructor(id, proc, waypoints);
            }

            // ReSharper disable once InconsistentNaming
            /// <summary>
            /// Gets the list of transitions available to this element.
            /// </summary>
            /// <param name="e"> The element used to determine the return value.</param>
            protected Dictionary<String5, ProcedurePath<T>> GetTransitionList(T e)
            {
                // Elements flagged PrecedesCommonPath take their transitions from the first set,
                // and all others take them from the second.
                return e.PrecedesCommonPath ? _GetTransitions1() : _GetTransitions2();
            }

            /// <summary>
            /// Virtual so that derived procedures can change how an element joins CommonPath; the
            /// base version only appends it to the waypoint list.
            /// </summary>
            virtual protected void AddCommonElement(T e)
            {
                CommonPath.Waypoints.Add(e);
            }
            #endregion

            // Nested Types
            #region NESTED TYPES
            public class TransitionList<T1>
                where T1 : ProcedureElement
            {
                public string Name;
                public ProcedurePath<T1> Path;
                public override string ToString()
                {
                    // Clearing the builder drops text left by an earlier call before the fix IDs
                    // are joined with ", ", so Name "X" with fixes A and B gives "X: A, B".
                    sharedBuilder.Length = 0;
                    foreach (T1 e in Path.Waypoints)
                    {
                        if (sharedBuilder.Length > 0)
                        {
                            sharedBuilder.Append(", ");
                        }
                        sharedBuilder.Append(e.FixID);
                    }
                    return Name + ": "+sharedBuilder.ToString();
                }
            }
            #endregion

            // Internal and Private Methods
            #region INTERNAL and PRIVATE METHODS
            //chains together CommonPath and TerminalLeg from both transition lists
            IEnumerable<string> _GetCommonPathFullIDs(bool plainIds)
            {
                // Each property is read once into a local, so the null checks and the loops work
                // on the same dictionaries.
                var transitions1 = Transitions1;
                var transitions2 = Transitions2;
                if (transitions1 != null)
                {
                    if (transitions2 == null)
                    {
                        //chain the first common path
                        foreach (ProcedurePath<T> p in transitions1.Values)
                        {
                            // The " (IAF)" suffix is added only when plainIds is set and the path
                            // starts with an IAF; otherwise the bare full ID is returned.
                            if (plainIds && p.StartsWithIAF)
                            {
                                yield return p.FullID + " (IAF)";
                            }
                            else
                            {
                                yield return p.FullID;
                            }
                        }
                    }
                    else
                    {
                        //chain the first common path and the TerminalLegs from the 2nd set
                        foreach (ProcedurePath<T> pL in transitions1.Values)
                        {
                            // Every pairing is produced, so 2 first-set paths and 3 second-set
                            // paths give 6 strings of the form "first--second".
                            foreach (ProcedurePath<T> pR in transitions2.Values)
                            {
                                yield return pL.FullID + "--" + pR.FullID;
                            }
                        }
                    }
                }
                else
                {
                    //chain TerminalLegs from the 2nd set
                    if (transitions2 != null)
                    {
                        foreach (ProcedurePath<T> p in transitions2.Values)
                        {
                            yield return p.FullID;
                        }
                    }
                }
            }

            /// <summary>
            /// Yields the keys of Transitions1 in dictionary order, or nothing when it is null.
            /// </summary>
            IEnumerable<String5> _GetTransitions1IDs()
            {
                if (Transitions1 != null)
                {
                    foreach (KeyValuePair<String5, ProcedurePath<T>> pair in Transitions1)
                    {
                        yield return pair.Key;
                    }
                }
            }

            /// <summary>
            /// Works the same way for Transitions2.
            /// </summary>
            IEnumerable<String5> _GetTransitions2IDs()
            {
                if (Transitions2 != null)
                {
                    foreach (KeyValuePair<String5, ProcedurePath<T>> pair in Transitions2)
                    {
                        yield return pair.Key;
                    }
                }
            }
            #endregion
        }
    }
}
