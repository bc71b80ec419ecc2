#!/usr/bin/env python3
"""Writes the images esectional loads at its start and in its screens as blank placeholders.

The images are not in the first commit. ImageScrollBar.LoadImages reads five images from
Constants.ImagesDir (AppDir + S101231 + S100978 + S100906) + S114972 (the full bar, with the S20237
prefix) or S114960 (the thin touch bar), each name followed by S114953 at night, then S45478. Under
the hidden-string markers each is one file name beside esectional.exe. The bar is as wide as the
margin ContentPanel2 keeps for it (42 full, 9 thin); the images are transparent PNGs of that width.

IMAGES below: the other images, each named as its caller builds the name under ImagesDir (a name
part after a backslash is a folder; stubs/hostfs turns the backslash into a folder separator),
with the size the caller implies (see each entry). Masks (.bmp) are black BMPs.
Run: python3 make_images.py [outdir]
"""
import os
import struct
import sys
import zlib

PREFIX = "S101231" + "S100978" + "S100906"
NAMES = {"S115019": "cap", "S115064": "cap", "S115010": "flippercap", "S115027": "flippercap", "S115052": "flipper"}
BARS = {("S114972", "S20237"): 42, ("S114960", ""): 9}


# (name under ImagesDir, width, height): what InitializeApplication loads.
IMAGES = [
	# AirplaneLayer.SetupIcon: the position icon and its mask, in AviationMap.CreateAirplaneLayer's
	# folder; S102550 is the fall-back icon name. The map draws it centred on the position.
	("\\NavData\\sectional_layer.010\\S102550.png", 48, 48),
	("\\NavData\\sectional_layer.010\\S102550-Mask.bmp", 48, 48),
	# MapPictureBox.ConfigureImage: the click overlay, as high as the map buttons.
	("NightVisionOverlay.png", 76, 76),
	# CustomLocation.LocationRecord: the custom-location icon folder (S206698) with its fall-back
	# icon wp_star, a map waypoint symbol.
	("S206698\\wp_star.png", 24, 24),
	# GpsStatusForm: the sky plot, as large as its view (210 x 225).
	("S155655", 210, 225),
	# The data-setup workspace's state map and base images (lorriRo.ControlException: its map view,
	# 748 x 530) and the component catalog's (476 x 333).
	("S184973", 748, 530), ("S185058", 748, 530), ("S185084", 748, 530),
	("S185098", 476, 333), ("S185184", 476, 333), ("S185211", 476, 333),
	# RoutePanel: the rows' active and collapse icons with their masks (the row icons are ROW_ICONS).
	("S50966", 32, 32), ("S132894", 32, 32), ("S54857", 32, 32), ("S132880", 32, 32),
	# MapOverlayManager.UpdateAlertIndicator: the alert bell, idle and per severity (32 px).
	("Bells\\alert_32px.png", 32, 32), ("Bells\\BlinkingGreen\\alert_32px.png", 32, 32),
	("Bells\\BlinkingYellow\\alert_32px.png", 32, 32), ("Bells\\BlinkingRed\\alert_32px.png", 32, 32),
] + [
	# AdsbStatusForm: the status lights (its fall-back is 42 x 42).
	(name, 42, 42) for name in ("S171956", "S171965", "S171910", "S171920", "S171930")
] + [
	# MarkerLayer.ConfigureImages: the marker pin, normal (S3404) and high density (S48821), with
	# and without the refresh mark (S172039); the sizes hold its background and button rectangles.
	("S253434" + refresh + "S54255" + density + "S45478", width, height)
	for refresh in ("", "S172039") for density, width, height in (("S3404", 171, 92), ("S48821", 212, 113))
] + [
	# ToggleImageButton: the checked (S121855) and unchecked (S121800) images of each image name the
	# callers give ("", S3404, S160006).
	("S121846" + name + state + "S45478", 32, 32) for name in ("", "S3404", "S160006") for state in ("S121855", "S121800")
] + [
	# InstrumentControl.CreateBackgroundBitmap: the text tiles' backgrounds per colour, small (90 x 48)
	# and large (S240463; "_2" in the compact layout), 180 x 96.
	("Instrument_Back_" + large + "S54255" + colour + compact + ".png", 180 if large else 90, 96 if large else 48)
	for colour in ("Green", "Yellow", "White") for large, compact in (("", ""), ("S240463", ""), ("S240463", "_2"))
] + [
	# HorizonInstrument (and EmergencyHorizonGauge): the horizon ball of each size (BaseGauge.LoadImage
	# reads Gauges/ + the name + .png; the dial takes the image's size: about the panel layout's dial
	# slots, 246, 216 and 190).
	("Gauges/HorizonBall\\horizon_ball" + size + ".png", side, side) for size, side in (("_large", 246), ("_medium", 216), ("", 190))
] + [
	# HSI_Gauge: the heading dial and its overlays, small, medium and large (the dial's size).
	(part + size + ".png", side, side) for part in ("HeadingIndicator", "CDI_Horizontal", "CDI_Vertical", "HeadingLabel")
	for size, side in (("_Small", 190), ("_Medium", 216), ("", 246))
] + [
	# The other dials: their back images (BaseGauge, named by the instrument) and faces.
	(name, 190, 190) for name in ("Gauges/Vertical Speedometer.png", "VerticalSpeed.png", "Gauges/Ground Speed Instrument.png",
		"\\HorizonBall\\groundspeed.png", "Gauges/Turn Indicator.png", "TurnIndicator.png")
] + [
	# HorizonInstrument.OnRender: the mask drawn over the gauge while the gyro is attached, centred
	# on the gauge, as large as the small horizon ball.
	("\\HorizonBall\\mechanical_mask.png", 190, 190),
] + [
	# HorizonInstrument.OnInitialize: the pitch ball of each size, rotated about its centre; its half
	# width and height are the size's iMASK_X and iMASK_Y (a 275-pixel-wide ball gives 137).
	("\\HorizonBall\\pitch" + size + ".png", 2 * x + 1, 2 * y + 1) for size, x, y in (("_large", 137, 138), ("_medium", 191, 193), ("", 231, 235))
] + [
	# BaseTapeInstr.CreateBar: the tapes' tick strip (S246034), value box (S246040) and bug (S246044),
	# left (S20159) and right (S46216), full and short (S247540), in their folder (S246023). The bar
	# is 50 wide (SpeedTape): the strip is narrower, one tile high; the box spans the bar.
	("S246023S246018" + name + side + short + "S45478", width, height)
	for name, width, height in (("S246034", 14, 40), ("S246040", 50, 30), ("S246044", 14, 14))
	for side in ("S20159", "S46216") for short in ("", "S247540")
] + [
	# TrafficRadar.ReloadImages: the radar face of each size 0-5 (the instrument takes its size),
	# as wide as TrafficRadar.ScreenSizes gives that size.
	("S98958S253601" + str(size) + "S45478", side, side) for size, side in enumerate((120, 160, 240, 300, 360, 480))
] + [
	# MapOverlayManager.CreateButton: the map buttons, 76 x 76 (S45478 ends the image name).
	(name + "S45478", 76, 76) for name in (
		"btnControlPanelOff", "btnDiagramOn", "btnMapZoomIn", "btnMapZoomOut", "btnControlPanelOn", "btnNav",
		"btnDiagramPreview", "btnDiagramFullscreen", "btnDiagramZoomOut", "btnDiagramZoomIn", "btnDiagramPrevious",
		"btnDiagramNext", "btnPanControlOn", "btnPanControlOff", "btnRPZSelectedOn", "btnNextWeather", "btnPlayWeather",
		"btnTFR", "btnWaypoint", "btnAircraft", "btnAircraftLandscape", "btnGearDownLit", "btnPERFOn", "btnPERFOff",
		"btnRouteOn", "btnRouteOff", "btnMultiOn", "btnMultiOff", "btnLandingOn", "btnGearDownDim", "btnFlapExtendLit",
		"btnFlapRetractLit", "btnFlapRetractDim", "btnGPSOn", "btnGPSOff")
] + [
	# RoutePanel: the row button icons; the plan button's icon with its alpha image (S135525,
	# S135494), whose height is the panel's title row.
	("S132579", 32, 32), ("S132591", 32, 32), ("S133014", 32, 32), ("S133089", 32, 32),
	("S135525", 48, 48), ("S135494", 48, 48),
	# MapOverlayManager.UpdateAlertIndicator: the alert bell, idle and per severity (32 px).
	("Bells\\alert_32px.png", 32, 32), ("Bells\\BlinkingGreen\\alert_32px.png", 32, 32),
	("Bells\\BlinkingYellow\\alert_32px.png", 32, 32), ("Bells\\BlinkingRed\\alert_32px.png", 32, 32),
]


def bmp(width, height):
	row = (width * 3 + 3) // 4 * 4
	size = 54 + row * height
	return (b"BM" + struct.pack("<IHHI", size, 0, 0, 54) + struct.pack("<IiiHHIIiiII", 40, width, height, 1, 24, 0, row * height, 2835, 2835, 0, 0)
		+ b"\0" * (row * height))


def write(folder, name, data):
	path = os.path.join(folder, *name.replace("/", "\\").split("\\"))
	os.makedirs(os.path.dirname(path), exist_ok=True)
	with open(path, "wb") as f:
		f.write(data)


def png(width, height):
	def chunk(kind, data):
		return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xFFFFFFFF)
	rows = b"".join(b"\0" + b"\0\0\0\0" * width for _ in range(height))
	return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 6, 0, 0, 0))
		+ chunk(b"IDAT", zlib.compress(rows, 9)) + chunk(b"IEND", b""))


if __name__ == "__main__":
	folder = sys.argv[1] if len(sys.argv) > 1 else os.path.dirname(os.path.abspath(__file__))
	for (bar, prefix), width in BARS.items():
		heights = {"cap": width, "flippercap": max(4, width // 5), "flipper": max(16, width // 2)}
		for name, kind in NAMES.items():
			for night in ("", "S114953"):
				with open(os.path.join(folder, PREFIX + bar + prefix + name + night + "S45478"), "wb") as f:
					f.write(png(width, heights[kind]))
	for name, width, height in IMAGES:
		write(folder, PREFIX + name, bmp(width, height) if name.endswith(".bmp") else png(width, height))
