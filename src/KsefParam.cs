/*
 * Single LiteDB document holding the cached FA3 schema and stylesheet bytes and their last
 * download time.
 */
using LiteDB;
using System;

namespace fenlevex
{
    public class KsefParam
    {
        public int Id { get; set; } = 1;
        public byte[] SchemaFA3 { get; set; } = null!;
        public byte[] StylFA3 { get; set; } = null!;
        public DateTime? LastFa3Update { get; set; }
    }
}
