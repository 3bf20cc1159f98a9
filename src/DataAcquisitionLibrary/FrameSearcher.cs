using System.Collections.Generic;

namespace DataAcquisitionLibrary;

/// <summary>
/// Finds frames that begin with an 8-byte start marker and close with a 3-byte end marker; both
/// markers are fixed when the instance is built.
/// </summary>
public class FrameSearcher : IFrameSearcher
{  
    readonly byte[] startPattern = new byte[8];
    readonly byte[] endPattern = new byte[3];

    public FrameSearcher()
    {
        // Load the startPattern
        startPattern[0] = 0x0F;
        startPattern[1] = 0x2F;
        startPattern[2] = 0x3F;
        startPattern[3] = 0x00;
        startPattern[4] = 0x00;
        startPattern[5] = 0x00;
        startPattern[6] = 0x00;
        startPattern[7] = 0x00;

        // Load the endPattern
        endPattern[0] = 0xFF;
        endPattern[1] = 0xF1;
        endPattern[2] = 0xF1;
    }

    /// <summary>
    /// Search for the current position of the start robust sequence, the end robust sequence, the next index after the frame,
    /// as well as the length of the frame and returns them in the form of a PositionFrame 
    /// </summary>
    /// <param name="internalMemoryBuffer"></param>
    /// <param name="startIndexSearch"></param>
    /// <returns></returns>
    public PositionFrame GetPosition(List<byte> internalMemoryBuffer, int startIndexSearch)
    {
        // Check if there are enough bytes left to hold the start pattern; a buffer shorter than the
        // pattern restarts the search at 0.
        if (startIndexSearch > internalMemoryBuffer.Count - startPattern.Length)
            return (new PositionFrame(needMoreBytes: true, startIndexSearch: System.Math.Max(0, internalMemoryBuffer.Count - startPattern.Length)));

        // Find the current position of the start robust sequence.
        int currentPositionStartRobustSequence = FindPattern(internalMemoryBuffer, startPattern, startIndexSearch);

        // Check if the start robust sequence is found in the internal memory buffer
        if (currentPositionStartRobustSequence == -1)
            return (new PositionFrame(needMoreBytes: true, startIndexSearch: (internalMemoryBuffer.Count - startPattern.Length)));

        // Find the end robust sequence position from the internal memory buffer
        int currentPositionEndRobustSequence = FindPattern(internalMemoryBuffer, endPattern, (currentPositionStartRobustSequence + startPattern.Length));

        //Check if the end robust sequence is found in the internal memory buffer
        if (currentPositionEndRobustSequence == -1)
            return (new PositionFrame(needMoreBytes: true, startIndexSearch: currentPositionStartRobustSequence));

        // Length runs from the first start byte through the last end byte, e.g. start at 10 and
        // end marker at 40 gives 40 - 10 + 3 = 33.
        int currentPackageLength = currentPositionEndRobustSequence - currentPositionStartRobustSequence + endPattern.Length;

        // First index after the end marker, where the search for the next frame can begin.
        int nextIndex = currentPositionEndRobustSequence + endPattern.Length;

        return new PositionFrame(
            positionStartFrame: currentPositionStartRobustSequence,
            positionEndFrame: currentPositionEndRobustSequence,
            nextIndex: nextIndex,
            framLength: currentPackageLength);
    }


    /// <summary>
    /// Find the pattern in the data list starting at startPosition and return the index of its first byte, or -1 if it is not found
    /// </summary>
    /// <param name="data"></param>
    /// <param name="pattern"></param>
    ///  <param name="startPosition"></param>
    /// <returns></returns>
    private int FindPattern(List<byte> data, byte[] pattern, int startPosition)
    {
        // Compute the failure array.
        int[] failure = ComputeFailure(pattern);

        // Start with no matched characters.
        int j = 0;

        // An empty buffer never holds a match; this check also keeps the loop from reading data at
        // all.
        if (data.Count == 0) return -1;
        // Iterate over characters in the data.
        for (int index = startPosition; index < data.Count; index++)
        {
            // Back up as we need to.
            while (j > 0 && pattern[j] != data[index])
            {
                // On a mismatch, fall back to the longest proper prefix of the pattern that is
                // also a suffix of what has matched so far, so no data byte is read twice.
                j = failure[j - 1];
            }

            if (pattern[j] == data[index])
            {
                j++;
            }

            // A full match ends at index, so the pattern starts pattern.Length - 1 bytes earlier.
            if (j == pattern.Length)
            {
                // Return the start index, the position of the first character of the pattern.
                return index - pattern.Length + 1;
            }
        }
        return -1;
    }


    /// <summary>
    /// Calculate the fail or back links in the pattern, which allow the search algorithm to skip indexes in the data list
    /// </summary>
    /// <param name="pattern"></param>
    /// <returns></returns>
    private int[] ComputeFailure(byte[] pattern)
    {
        // failure[i] is the length of the longest proper prefix of pattern[0..i] that is also its
        // suffix; failure[0] stays 0.
        int[] failure = new int[pattern.Length];
        int j = 0;
        for (int i = 1; i < pattern.Length; i++)
        {
            // Same fallback as in the search, applied to the pattern against itself.
            while (j > 0 && pattern[j] != pattern[i])
            {
                j = failure[j - 1];
            }
            if (pattern[j] == pattern[i])
            {
                j++;
            }
            failure[i] = j;
        }
        return failure;
    }
}
