using System.Collections.Generic;
using Microsoft.Research.Kinect.Nui;
using System.Windows;

namespace KSeeM1 {
	public class ObstacleDetector {
		public struct ScanResult {
			public double X;
			public double Y;
			public double Distance { get; set; }
			public double ImageFrameWidth;
			public double ImageFrameHeight;
			public bool Hit;
		}

		public delegate void ScanHandler(ScanResult result);
		public event ScanHandler Scan;

		List<HotZoneSpec> m_HotZones;

		public ObstacleDetector() {
			m_HotZones = new List<HotZoneSpec>();
		}

		public HotZoneSpec AddHotZone(string name, double x, double y, double width, double height, double minZ, double maxZ) {
			HotZoneSpec hotZone = new HotZoneSpec(name, x, y, width, height, minZ, maxZ);
			m_HotZones.Add(hotZone);
			return hotZone;
		}
		public void RemoveHotZone(string name) {
			m_HotZones.RemoveAll(hotZone => hotZone.Name == name);
		}

		/// <summary>
		/// Returns each zone hit by at least one pixel, listed once in order of its first hit. Scan
		/// fires once for every pixel, hit or not.
		/// </summary>
		public List<HotZoneSpec> Process(ImageFrame imageFrame) {
			List<HotZoneSpec> hitHotZones = new List<HotZoneSpec>();
			HotZoneSpec hotZone;

			//Reset the hot zone counters
			foreach (HotZoneSpec hz in m_HotZones) {
				hotZone = hz;
				// Counters are cleared before the scan so that they cover only this frame.
				hotZone.ResetCounters();
			}

			int imageFrameHeight = imageFrame.Image.Height;
			int imageFrameWidth = imageFrame.Image.Width;

			//Copy the image (high efficiency to move a ptr around in unmanged - but we don't do that since .net code is managed)
			byte[] depth = imageFrame.Image.Bits;

			//on every pixel
			int index = 0;
			for (int y = 0; y < imageFrameHeight; y++) {
				for (int x = 0; x < imageFrameWidth; x++) {
					int distance = GetDistance(depth[index], depth[index + 1]);
					bool hit = false;

					//search for hot pixels
					foreach (HotZoneSpec hz in m_HotZones) {
						hotZone = hz;

						//If pixel is in hotzone then check for zone hit
						if (hotZone.Contains(x, y, distance)) {
							hit = true;

							//If hot zone not already hit then add to list
							if (!hitHotZones.Contains(hotZone)) hitHotZones.Add(hotZone);
						}
					}

					//fire raw data event
					if (Scan != null) 
						Scan(new ScanResult { 
							X = x, 
							Y = y, 
							Distance = distance, 
							Hit = hit,
							ImageFrameWidth = imageFrame.Image.Width,
							ImageFrameHeight = imageFrame.Image.Height

						});


					// Each pixel takes two bytes, so the buffer must hold at least width * height
					// * 2 bytes.
					index += 2;
				}
			}

			return hitHotZones;
		}

		public List<HotZoneSpec> HotZones {
			get {
				return m_HotZones;
			}
		}

		private int GetDistance(byte firstFrame, byte secondFrame) {
#pragma warning disable 675
			// The first byte is the low byte and the second the high byte. For example, 0x10 and
			// 0x02 give 0x0210 = 528.
			int distance = firstFrame | secondFrame << 8;
#pragma warning restore 675
			return distance;
		}

	}
}
