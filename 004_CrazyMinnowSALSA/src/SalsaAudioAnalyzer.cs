using UnityEngine;
using UnityEngine.UI;

namespace CrazyMinnow.SALSA
{
	// class specifier for analyzer functions
	public static class SalsaAudioAnalyzer
	{
		// calculates simple peak limliting wave values for salsa, from -1.0f to 1.0f, with no abs operation
		public static float CalcSimple (int channels, float[] audioData) {
			// Starting at zero means negative samples never win, so an all-negative buffer returns
			// 0.
			float totalAmplitude = 0.0f; // amplitude value of the current snapshot (clip) buffer

			// Stepping by channels reads only the first channel of interleaved data; an empty
			// buffer returns 0.
			for(int i = 0; i < audioData.Length; i+=channels)
			{
				if (audioData[i] > totalAmplitude) // formant (peak) limiting
					totalAmplitude = audioData[i];
			}
			
			return totalAmplitude;
		}
		
		// calculates peak limliting wave values for salsa, from 0.0f thru 1.0f, with abs operation. this balanced
		// the voice waveform to deal with the -1.0f to 1.0f wave shape which proved a bouncy face

		// Thresholds and running totals used by the threshold analyzers.
		public static float _dataSumThreshold = 2.0f;
		/// <summary>
		/// Running totals are static and shared by every caller; the threshold methods add to them
		/// without clearing them.
		/// </summary>
		public static float _dataSum = 0.0f;
        public static int _dataCountThreshold = 10;
		public static int _dataCount = 0;

		public static float SalsaLssCalcSimpleAbs (int channels, float[] audioData) {
			float totalAmplitude = 0.0f; // amplitude value of the current snapshot (clip) buffer
			float sample;

			for(int i = 0; i < audioData.Length; i+=channels)
			{
				// A buffer whose peak is -0.8 yields 0.8 here.
				sample = (audioData[i] < 0) ? audioData[i]*-1 : audioData[i];
				if (sample > totalAmplitude) // formant (peak) limiting
					totalAmplitude = sample;
			}
			
			return totalAmplitude;
		}

        // Same as SalsaLssCalcSimpleAbs but uses a running sum threshold: no amplitude is returned
        // until the accumulated absolute sample values exceed _dataSumThreshold.
        public static float CalcSumThreshold (int channels, float[] audioData) {
			float totalAmplitude = 0.0f; // amplitude value of the current snapshot (clip) buffer
			float sample;
			
			// Sum 
			// - running sum of absolute data values; if it stays below the threshold, no jaw moves
			for(int i = 0; i < audioData.Length; i+=channels)
			{
				sample = (audioData[i] < 0) ? audioData[i]*-1 : audioData[i];
				_dataSum += sample;
				if (sample > totalAmplitude) // formant (peak) limiting
					totalAmplitude = sample;
			}

			// Strict comparison: eight samples of 0.25 sum to exactly 2.0 and still return 0.
			if (_dataSum > _dataSumThreshold)
			    return totalAmplitude;
			else{
				return 0f;
            }
		}

        public static float CalcSampleThreshold (int channels, float[] audioData) {
			float totalAmplitude = 0.0f; // amplitude value of the current snapshot (clip) buffer
			float sample;
			
			// Sample Count
			// - make sure snapshot has a reasonable amount of sample to process, supposed to cut out talking/data (SHOULD BE "SPEAKING"/"NOT SPEAKING")
			for(int i = 0; i < audioData.Length; i+=channels)
			{
				sample = (audioData[i] < 0) ? audioData[i]*-1 : audioData[i];
				if (sample > 0) // count only non-zero samples
					_dataCount++;
				if (sample > totalAmplitude) // formant (peak) limiting
					totalAmplitude = sample;
			}
			
			// With the default of 10, at least 11 non-zero samples, counted across calls, are
			// needed.
			if (_dataCount > _dataCountThreshold)
			    return totalAmplitude;
			else{
				return 0.0f;
            }		
        }
	}
}
