/*
 * Converts interleaved float audio from one sample rate to another across a stream of calls. The
 * constructor builds one normalized filter per phase of the grid both rates share. Each Process
 * call appends input to a buffer and emits every output frame whose filter window is fully
 * buffered, or every remaining frame when flushing. It hands the frames to the sink in blocks, and
 * Trim then discards frames no later output can reach. inputFrames, outputFrames and bufferStart
 * hold absolute frame positions between calls.
 */
using System;

namespace SelsaRa.App.Audio;

/// <summary>
/// Interleaved-float resampler. Band-limited windowed-sinc interpolation with a Kaiser window: a bank
/// of filters, one per phase of the lowest common input/output grid. Downsampling lowers the cutoff
/// and widens the filter, so nothing above the output Nyquist survives.
/// </summary>
internal sealed class FastResampler{private const double KaiserBeta=9;private const int BaseHalfWidth=32;
	private const double Cutoff=0.985;private const int BlockFrames=16384;private readonly int channels;private readonly int phases;private readonly int step;private readonly int halfWidth;private readonly int taps;
	private readonly float[][]filters;
	private float[]buffer=Array.Empty<float>();
	private long bufferStart,inputFrames,outputFrames;
	private int bufferedFrames;
	public FastResampler(int sourceRate,int targetRate,int channelCount){if(sourceRate<=0||targetRate<=0||channelCount<=0){throw new ArgumentOutOfRangeException(nameof(sourceRate),"Rates and channel count must be positive.");}
		channels=channelCount;int divisor=Gcd(sourceRate,targetRate);
		// For 44100 to 48000 the divisor is 300, giving 160 phases and a step of 147, so output
		// frame n sits at n*147/160 input frames.
		phases=targetRate/divisor;step=sourceRate/divisor;
		double cutoff=Cutoff*Math.Min(1,(double)targetRate/sourceRate);
		// Going down from 48000 to 44100, the half width grows to ceil(32*48000/44100)=35, giving
		// 70 taps, while the cutoff scales to about 0.905.
		halfWidth=(int)Math.Ceiling(BaseHalfWidth*Math.Max(1,(double)sourceRate/targetRate));
		taps=halfWidth*2;
		double norm=BesselI0(KaiserBeta);
		filters=new float[phases][];
		for(int phase=0;phase<phases;phase++){double[]weights=new double[taps];
			double offset=(double)phase/phases,sum=0;
			for(int tap=0;tap<taps;tap++){
				double distance=tap-halfWidth+1-offset,scaled=distance*cutoff,sinc=Math.Abs(scaled)<1e-12?1:Math.Sin(Math.PI*scaled)/(Math.PI*scaled),position=distance/halfWidth,window=Math.Abs(position)>=1?0:BesselI0(KaiserBeta*Math.Sqrt(1-position*position))/norm;
				weights[tap]=cutoff*sinc*window;sum+=weights[tap];
			}
			filters[phase]=new float[taps];
			for(int tap=0;tap<taps;tap++){filters[phase][tap]=(float)(weights[tap]/sum);}
		}
	}
	public void Process(ReadOnlySpan<float>input,bool flush,SampleSink sink){Append(input);long end=flush?inputFrames*phases/step:long.MaxValue;float[]output=new float[BlockFrames*channels];int count=0;
		// Without flush, the last tap reads frame first+halfWidth, so output waits until that
		// frame has arrived.
		while(outputFrames<end){long position=outputFrames*step,first=position/phases;if(!flush&&first+halfWidth>=inputFrames){break;}
			float[]filter=filters[(int)(position%phases)];long start=first-halfWidth+1;
			for(int channel=0;channel<channels;channel++){double acc=0;for(int tap=0;tap<taps;tap++){long frame=start+tap;if(frame>=0&&frame<inputFrames){acc+=buffer[(int)(frame-bufferStart)*channels+channel]*filter[tap];}}output[count*channels+channel]=(float)acc;}
			count++;outputFrames++;
			if(count==BlockFrames){sink(output.AsSpan(0,count*channels));count=0;}
		}
		if(count>0){sink(output.AsSpan(0,count*channels));}Trim();}
	private void Append(ReadOnlySpan<float> input){if(input.Length==0){return;}int frames=input.Length/channels;int needed=(bufferedFrames+frames)*channels;if(buffer.Length<needed){Array.Resize(ref buffer,Math.Max(needed,buffer.Length*2));}
		input.Slice(0,frames*channels).CopyTo(buffer.AsSpan(bufferedFrames*channels));bufferedFrames+=frames;inputFrames+=frames;}
	/// <summary>
	/// Keeps frames from the window start of the next output frame onward; the shift is counted in
	/// bytes, four per float.
	/// </summary>
	private void Trim(){int drop=(int)Math.Clamp(outputFrames*step/phases-halfWidth+1-bufferStart,0,bufferedFrames);if(drop==0){return;}Buffer.BlockCopy(buffer,drop*channels*4,buffer,0,(bufferedFrames-drop)*channels*4);bufferedFrames-=drop;bufferStart+=drop;}
	private static int Gcd(int x,int y){while(y!=0){int rest=y;y=x%y;x=rest;}return x;}
	private static double BesselI0(double x){double sum=1,term=1,quarter=x*x/4;for(int k=1;k<60;k++){term*=quarter/(k*k);sum+=term;if(term<1e-14*sum){break;}}return sum;}
}
