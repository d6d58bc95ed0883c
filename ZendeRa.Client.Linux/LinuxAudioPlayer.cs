using System.Diagnostics;

namespace ZendeRa.Client.Linux;

using ZendeRa.Core;

/// <summary>
/// Воспроизводит PCM 16-bit mono, приходящий по протоколу,
/// через проигрыватель ffplay (ffmpeg) с фиксированными параметрами.
/// </summary>
public sealed class LinuxAudioPlayer : IDisposable
{
    private Process? _proc;
    private Stream? _player;

    public LinuxAudioPlayer()
    {
        Start();
    }

    private void Start()
    {
        try
        {
            _proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "ffplay",
                    // -f s16le: raw PCM; -ar: sample rate from protocol; -ch_layout mono
                    // -nodisp -autoexit: audio only, exit when input ends
                    // -probesize 32 -analyzeduration 0: latency minimization
                    // -hide_banner -loglevel quiet: keep output clean
                    Arguments = $"-f s16le -ar {RemoteDesktopProtocol.AudioSampleRate} -ch_layout mono -nodisp -autoexit -probesize 32 -analyzeduration 0 -hide_banner -loglevel quiet -",
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            _proc.Start();
            _player = _proc.StandardInput.BaseStream;
        }
        catch
        {
            _proc = null;
            _player = null;
        }
    }

    public void Play(byte[] pcm)
    {
        if (_player == null) return;
        try
        {
            _player.Write(pcm, 0, pcm.Length);
            _player.Flush();
        }
        catch
        {
            Dispose();
        }
    }

    public void Dispose()
    {
        try { _player?.Close(); } catch { }
        try { _proc?.Kill(true); } catch { }
        try { _proc?.Dispose(); } catch { }
        _player = null;
        _proc = null;
    }
}
