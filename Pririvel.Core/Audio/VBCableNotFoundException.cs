namespace Pririvel.Core.Audio;

/// <summary>Нет устройства «CABLE Input»: драйвер VB-Cable не установлен.</summary>
public class VBCableNotFoundException()
    : Exception("Аудио драйвер VB-Cable не найден. Установите VB-Cable (tools/vbcable/VBCABLE_Setup_x64.exe) и перезапустите Pririvel.");
