/* Stand-in for the CH341 vendor DLL (CH341DLL.DLL) and the USB adapter with its chip behind it, for
   machines without either. Only the functions that Ch341Adapter calls: a driver version, device 0
   that opens, and a chip that answers at 7-bit address 0x20 with a byte that changes on each read;
   every other address gives no acknowledge. */
static unsigned char reads;

unsigned int CH341GetDrvVersion(void) { return 0x30; }
void *CH341OpenDevice(unsigned int index) { return index == 0 ? (void *)1 : (void *)-1; }
void CH341CloseDevice(unsigned int index) { (void)index; }
int CH341ReadI2C(unsigned int index, unsigned char device, unsigned char address, unsigned char *value) {
    if (index != 0 || device != 0x20) return 0;
    *value = (unsigned char)(address ^ reads++);
    return 1;
}
