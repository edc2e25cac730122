| Sets PSG channel 0 to tone period 64 at full volume through 0xC00011, then idles. While pad 1's
| B is held it silences channel 0 and plays periodic noise at rate 0 (clock / 512), volume 0.
	.include "header.inc"
start:
	move.w	#0x2700, %sr
	move.b	#0x80, 0xC00011		| latch channel 0 tone, low nibble 0
	move.b	#0x04, 0xC00011		| data: high six bits 4, period 0x40
	move.b	#0x90, 0xC00011		| channel 0 volume 0 (loudest)
	move.b	#0x40, 0xA10009		| pad 1 control: TH is an output
	move.b	#0x40, 0xA10003		| TH high: ? 1 C B R L D U
loop:
	btst	#4, 0xA10003
	bne.s	loop
	move.b	#0x9F, 0xC00011		| channel 0 silent
	move.b	#0xE0, 0xC00011		| noise: periodic, rate 0
	move.b	#0xF0, 0xC00011		| noise volume 0
1:	bra.s	1b
hblank:
vblank:
	rte
rom_end:
