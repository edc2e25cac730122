| Reads both pads at each VBlank as a 3-button game does (TH as output, TH high then low), then
| pulses TH twice more and reads low and high again, as a 6-button probe would. The four bytes of
| pad 1 go to 0xFF0010..13 and those of pad 2 to 0xFF0014..17.
	.include "header.inc"
start:
	move.w	#0x2700, %sr
	move.b	#0x40, 0xA10009		| pad 1 control: TH is an output
	move.b	#0x40, 0xA1000B		| pad 2 control
	move.w	#0x8164, 0xC00004	| VDP reg 1: display on, VBlank interrupt on, mode 5
	move.w	#0x2000, %sr
loop:
	bra.s	loop
hblank:
	rte
vblank:
	lea	0xA10003, %a0
	lea	0xFF0010, %a1
	bsr.s	readpad
	lea	0xA10005, %a0
	bsr.s	readpad
	rte
readpad:
	move.b	#0x40, (%a0)		| TH high: ? 1 C B R L D U
	move.b	(%a0), (%a1)+
	move.b	#0x00, (%a0)		| TH low:  ? 0 S A 0 0 D U
	move.b	(%a0), (%a1)+
	move.b	#0x40, (%a0)
	move.b	#0x00, (%a0)
	move.b	#0x40, (%a0)
	move.b	#0x00, (%a0)		| third TH low
	move.b	(%a0), (%a1)+
	move.b	#0x40, (%a0)
	move.b	(%a0), (%a1)+
	rts
rom_end:
