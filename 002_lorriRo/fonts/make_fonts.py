#!/usr/bin/env python3
"""Writes esectional's font files (the fonts FontScaling's set loads) in their plainest working form.

The files themselves are not in the first commit. BitmapFont.FontCache.BuildFont reads, before the
text form, a binary file at Constants.FontsDir + CacheKey + S29550 + S29479 (an underlined face's key
loses its last character): int32 100001 (FileMagic), line height, baseline, glyph-table length,
glyph count, that many 9-byte glyph records (Glyph.WriteTo's order), pixel-word count, pixel words.
FontsDir is AppDir + S101231 + S100978 + S100866. Under the hidden-string markers these are one file
name each, beside esectional.exe.

The glyphs here are blank (no pixels): each printable character has the advance and the line the size
gives, like a blank placeholder image of the expected size. Run: python3 make_fonts.py [outdir]
"""
import os
import struct
import sys

FAMILY = "S36192"
SIZE_SEP = "S54255"
SUFFIX = {"Regular": "", "Bold": "S28828", "Italic": "S28830", "Underline": "S28896", "BoldUnderline": "S28901"}
PREFIX = "S101231" + "S100978" + "S100866"
EXT = "S29550" + "S29479"

# The (size, style) pairs of FontScaling's font set (FontScaling.NormalSet.cs).
BIG = [9, 10, 11, 12, 13, 14, 16, 18, 20, 22, 24, 28, 32]
FONTS = [(s, "Regular") for s in [6, 7, 8] + BIG]
FONTS += [(s, st) for st in ("Bold", "Underline", "BoldUnderline") for s in BIG]
FONTS += [(10, "Italic")]

CHARS = list(range(32, 127)) + [176]


def name(size, style):
	key = FAMILY + SIZE_SEP + str(size) + SUFFIX[style]
	if key.endswith(SUFFIX["Underline"]):
		key = key[:-1]
	return PREFIX + key + EXT


def data(size, style):
	bold = "Bold" in style
	line = round(size * 1.25)
	base = round(size * 0.95)
	out = struct.pack("<iiiii", 100001, line, base, 256, len(CHARS))
	for c in CHARS:
		advance = max(2, round(size * (0.62 if bold else 0.56)))
		out += struct.pack("<HBBbbBH", c, 0, 0, 0, 0, advance, 0)
	return out + struct.pack("<i", 0)


if __name__ == "__main__":
	folder = sys.argv[1] if len(sys.argv) > 1 else os.path.dirname(os.path.abspath(__file__))
	for size, style in FONTS:
		with open(os.path.join(folder, name(size, style)), "wb") as f:
			f.write(data(size, style))
