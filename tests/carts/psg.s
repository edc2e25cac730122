| Sets PSG channel 0 to tone period 64 at full volume through 0xC00011, then idles.
	.include "header.inc"
start:
	move.w	#0x2700, %sr
	move.b	#0x80, 0xC00011		| latch channel 0 tone, low nibble 0
	move.b	#0x04, 0xC00011		| data: high six bits 4, period 0x40
	move.b	#0x90, 0xC00011		| channel 0 volume 0 (loudest)
loop:
	bra.s	loop
hblank:
vblank:
	rte
rom_end:
